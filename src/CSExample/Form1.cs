/*
 * Runs a single window that finds devices on the local networks by UDP broadcast and checks a
 * login to a chosen device through IpBridgeWebRequest. It also bridges a virtual serial port,
 * created through the ActiveX control, to that device. Bytes that a serial application writes to
 * the port arrive in axVSPortAx1_OnRxChar and are queued in SerialQueue; SendDataToIpBridge drains
 * that queue toward the device, while ReadDataFromIpBridge polls the device and writes its answers
 * into the port. Both loops share isTransmitting and SessionId, and the read loop also checks
 * transferRound. They start only after btnCreatePort_Click has created the port and CheckIpBridge
 * has left a non-null SessionId. The UI language is stored in the application's config file and
 * reapplied to every label, with controls re-placed by measured text width.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using VirtualSerialForIpBridge.Properties;
using Timer = System.Windows.Forms.Timer;


namespace CSExample
{
    /// <summary>
    /// The main form, which also holds the program entry point; all network, serial and layout
    /// state lives in its instance fields, apart from the two static session strings.
    /// </summary>
    public class Form1 : Form, INotifyPropertyChanged
    {
        private CultureInfo cultInfo;
        private ResourceManager resMan;
        private System.Windows.Forms.Label detectedNetworkLabel;
        private ComboBox detectedNetworkComboBox;
        private Button searchButton;
        private System.Windows.Forms.ProgressBar searchProgressBar;
        private System.Windows.Forms.Timer searchTimer;
        private System.Windows.Forms.Label searchLabel;
        private ListBox searchListBox;
        private System.Windows.Forms.Label selectedDeviceLabel;
        private TextBox selectedDeviceTextBox;
        private CheckBox isHttpsCheckBox;
        private System.Windows.Forms.Label usernameLabel;
        private TextBox usernameTextBox;
        private System.Windows.Forms.Label passwordLabel;
        private TextBox passwordTextBox;
        private Button testDeviceButton;
        /// <summary>
        /// Non-null only while a device search is listening. searchButton_Click tests it to refuse
        /// a second search, and searchTimer_Tick closes it and sets it back to null when the search
        /// ends.
        /// </summary>
        private UdpClient udpServer = null;
        /// <summary>
        /// Set before a connection check is started on a pool thread and cleared when it finishes,
        /// so the test button starts at most one check at a time.
        /// </summary>
        private bool isTestDeviceRunning = false;

        private TabControl tabControl;
        private TabPage tabPageSearch;
        private TabPage tabPageSerial;
        private PictureBox headerPictureBox;
        private ComboBox languageComboBox;

        /// <summary>
        /// Counts bytes received from the device and written into the virtual port; shown in
        /// textSent. EnableControl(true) resets it when the port is removed.
        /// </summary>
        private int SentBytes;
        /// <summary>
        /// Counts bytes read from the virtual port and queued for the device; shown in textRecv.
        /// </summary>
        private int RecvBytes;

        /// <summary>
        /// Base width in pixels for the whole layout. The header, the tab control and most
        /// full-width controls are sized from it.
        /// </summary>
        private int windowWidth = 700;

        /// <summary>
        /// Current states of the four modem lines the form drives on the virtual port. Each
        /// button's caption offers the opposite state; for example, while Cts is true the button
        /// reads "set CTS off".
        /// </summary>
        private bool Cts;
        private bool Dsr;
        private bool Dcd;
        private bool Ri;
        private Font defaultRegularFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 204);
        private Font defaultBoldFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 204);
        private Button btnCreatePort;
        private Button btnResetBus;
        private GroupBox serialPortSettingsGroupBox;
        private TextBox editLog;
        private Button btnDsr;
        private Button btnCts;
        private Button btnDcd;
        private Button btnRi;
        /// <summary>
        /// Cleared to stop both transfer loops. They test it on every pass, so they end after their
        /// current pass rather than at once.
        /// </summary>
        private bool isTransmitting = false;
        /// <summary>
        /// Incremented for each port created. ReadDataFromIpBridge keeps its own copy and exits
        /// once this moves on, so at most the newest read loop keeps writing into the port.
        /// </summary>
        private int transferRound;
        private Label labelVirtualPortName;
        private TextBox strPort1;

        /// <summary>
        ///     Required designer variable.
        /// </summary>
        private Container components = null;

        private OpenFileDialog openFileDialog1;
        private TextBox textBoxVirtualSettings;
        private Button btnSettings;
        private Label textRecv;
        private Label labelReceivedBytes;
        private Label textSent;
        private Label labelSentBytes;
        private Label labelVirtualSettings;
        private AxVSPortLib.AxVSPortAx axVSPortAx1;
        private Label labelEditLog;
        private IpBridgeWebRequest IpBridgeRequest;
        /// <summary>
        /// Width of one of four equal columns in the settings group, set during initialisation as
        /// windowWidth / 4 - 20; with 700 that is 155. Column n then starts at 10 + (155 + 10) * n,
        /// so the fourth column (n = 3) starts at 505.
        /// </summary>
        private int quadWidth;

        /// <summary>
        /// Descriptions of Ethernet and Wi-Fi adapters, bound to detectedNetworkComboBox.
        /// </summary>
        private List<String> DetectedInterfacesList { get; set; }
        /// <summary>
        /// Reply strings from devices in the current search, bound to searchListBox and cleared at
        /// the start of each search.
        /// </summary>
        private List<String> DetectedDevicesList { get; set; }
        /// <summary>
        /// One directed broadcast address per unicast address of those adapters, with duplicates
        /// removed by comparing their text forms.
        /// </summary>
        private List<IPAddress> DetectedBroadcastList { get; set; }
        /// <summary>
        /// Static, so it outlives any single connection check. CheckIpBridge picks CheckSession
        /// when it is set and Login when it is null. Both transfer loops stop once it becomes null.
        /// </summary>
        public static String SessionId { get; set; }
        /// <summary>
        /// Bytes from the serial application waiting to go to the device. It is a concurrent queue
        /// because it is filled by the port's receive event while SendDataToIpBridge drains it
        /// under Task.Run.
        /// </summary>
        private ConcurrentQueue<Byte> SerialQueue { get; set; }
        /// <summary>
        /// Reset to "0" by btnCreatePort_Click before every create or delete of the port.
        /// </summary>
        public static String SubscribeTimestamp { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies the event to a local first, so that an unsubscribe happening between the null
        /// test and the call cannot leave a null delegate to invoke.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }


        /// <summary>
        /// InitializeComponent runs first because every later setting applies to the controls and
        /// form properties it creates.
        /// </summary>
        public Form1()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // Overrides the false value InitializeComponent gives MinimizeBox, so the window can
            // be minimised but not maximised.
            MinimizeBox = true;
            MaximizeBox = false;

            ShowInTaskbar = true;
        }

        /// <summary>
        ///     Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only a Dispose(true) call frees the designer container; during finalisation managed
            // objects are left alone.
            if (disposing)
                if (components != null)
                    components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Makes sure the virtual serial port component is installed and registered before the form
        /// creates its ActiveX control. It looks for an uninstall registry entry whose name holds
        /// the component name and whose publisher matches. If there is none, it runs the bundled
        /// installer silently and searches again for the install folder. If the component is then
        /// found, it registers the 32-bit and the 64-bit DLL through regsvr32.
        /// </summary>
        private void CheckEltimaInstalled()
        {
            var found = false;
            var regPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            using (var key = Registry.LocalMachine.OpenSubKey(regPath))
            {
                // Assumes the Uninstall key exists; OpenSubKey returns null for a missing key, and
                // GetSubKeyNames would then throw.
                var subkeyNames = key.GetSubKeyNames();
                foreach (var subKeyName in subkeyNames)
                {
                    if (subKeyName.Contains("Virtual Serial Port ActiveX"))
                    {
                        using (var SubKey = key.OpenSubKey(subKeyName))
                        {
                            // A matching entry with no Publisher value yields null here, and
                            // ToString on it throws.
                            var Publisher = SubKey.GetValue("Publisher").ToString();
                            if (Publisher.Contains("ELTIMA"))
                            {
                                found = true;
                            }
                        }
                    }
                }
            }

            // If the first scan found the component, nothing below runs, so an installed component
            // is never reinstalled or registered again.
            if (!found)
            {
                var process = new Process();
                process.StartInfo.FileName = "vspax_oem_8.exe";
                process.StartInfo.Arguments = "/silent";
                process.StartInfo.ErrorDialog = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // The installer is resolved by file name alone, so it has to sit in the working
                // directory or on the search path.
                process.Start();
                // Waits at most 120 000 ms (two minutes). If setup is still running then, the
                // second scan may not find the entry, and the registration step is skipped.
                process.WaitForExit(120000);

                var installed = false;
                var loc = "";

                using (var key = Registry.LocalMachine.OpenSubKey(regPath))
                {
                    var subkeyNames = key.GetSubKeyNames();
                    foreach (var subKeyName in subkeyNames)
                    {
                        if (subKeyName.Contains("Virtual Serial Port ActiveX"))
                        {
                            using (var SubKey = key.OpenSubKey(subKeyName))
                            {
                                var Publisher = SubKey.GetValue("Publisher").ToString();
                                if (Publisher.Contains("ELTIMA"))
                                {
                                    installed = true;
                                    // The location is joined directly to the DLL names below, so
                                    // the stored folder path has to end with a path separator.
                                    loc = SubKey.GetValue("InstallLocation").ToString();
                                }
                            }
                        }
                    }
                }


                if (installed)
                {
                    var process2 = new Process();
                    process2.StartInfo.FileName = "regsvr32.exe";
                    // The /i: switch makes regsvr32 pass the quoted string to the DLL's install
                    // entry point as well as registering it.
                    process2.StartInfo.Arguments =
                        "\"" + loc +
                        "VSPort.dll\" /i:\"Example Software Ltd.#LICENSE-KEY-PLACEHOLDER\"";
                    process2.StartInfo.ErrorDialog = true;
                    process2.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // The "runas" verb asks Windows for elevation, because registering COM classes
                    // for the whole machine needs administrator rights.
                    process2.StartInfo.Verb = "runas";
                    process2.Start();
                    // Each registration gets up to 5 000 ms. The 64-bit DLL is registered only
                    // after that wait, whether or not the first one finished.
                    process2.WaitForExit(5000);

                    var process3 = new Process();
                    process3.StartInfo.FileName = "regsvr32.exe";
                    process3.StartInfo.Arguments =
                        "\"" + loc +
                        "VSPort64.dll\" /i:\"Example Software Ltd.#LICENSE-KEY-PLACEHOLDER\"";
                    process3.StartInfo.ErrorDialog = true;
                    process3.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process3.StartInfo.Verb = "runas";
                    process3.Start();
                    process3.WaitForExit(5000);


                }

            }
        }


        /// <summary>
        /// Paints one tab header, called for each tab because the tab control is owner-drawn. The
        /// selected tab gets black text on its normal background; the other tabs are filled gray
        /// and drawn with gray text.
        /// </summary>
        private void OnDrawItem(object sender, DrawItemEventArgs e)
        {
            var g = e.Graphics;

            Brush _textBrush;
            // Get the item from the collection.
            var _tabPage = tabControl.TabPages[e.Index];

            // Get the real bounds for the tab rectangle.
            var _tabBounds = tabControl.GetTabRect(e.Index);

            // This is an exact equality test, so a state that combines Selected with other flags
            // takes the unselected branch.
            if (e.State == DrawItemState.Selected)
            {
                _textBrush = new SolidBrush(Color.Black);
            }
            else
            {
                g.FillRectangle(Brushes.Gray, e.Bounds);

                _textBrush = new SolidBrush(Color.Gray);
                e.DrawBackground();
            }

            // A new font, brush and string format are created on every paint and disposed at the
            // end, so none outlive the call.
            var _tabFont = new Font("Arial Narrow", 9.75F,
                FontStyle.Bold, GraphicsUnit.Point, 238);
            // Draw string. Center the text.
            var _stringFlags = new StringFormat();
            _stringFlags.Alignment = StringAlignment.Center;
            _stringFlags.LineAlignment = StringAlignment.Center;
            g.DrawString(_tabPage.Text, _tabFont,
                _textBrush, _tabBounds, _stringFlags);
            _tabFont.Dispose();
            _textBrush.Dispose();
            _stringFlags.Dispose();
        }

        /// <summary>
        /// Returns the setting's value, or the text "Not Found" when the key is absent. Startup
        /// uses that text to detect a first run and store "en". A configuration error returns the
        /// empty string instead.
        /// </summary>
        private string ReadSetting(string key)
        {
            try
            {
                var appSettings = ConfigurationManager.AppSettings;
                var result = appSettings[key] ?? "Not Found";
                Console.WriteLine(result);
                return result;
            }
            catch (ConfigurationErrorsException)
            {
                Console.WriteLine("Error reading app settings");
            }

            return "";
        }

        /// <summary>
        /// Adds the key if it is missing or overwrites it, then saves only the changed settings to
        /// the executable's config file.
        /// </summary>
        private void AddUpdateAppSettings(string key, string value)
        {
            try
            {
                var configFile =
                    ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }

                configFile.Save(ConfigurationSaveMode.Modified);
                // Refreshing the section makes the next ReadSetting read the saved file instead of
                // the cached copy.
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
                Console.WriteLine("Error writing app settings");
            }
        }

        /// <summary>
        /// Rendered pixel width of text in the given font. Labels and buttons are placed right
        /// after their captions with it, because caption widths differ by language.
        /// </summary>
        private int getStringWidth(string text, Font font)
        {
            return TextRenderer.MeasureText(text, font).Width;
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///     Required method for Designer support - do not modify
        ///     the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            CheckEltimaInstalled();

            tabControl = new System.Windows.Forms.TabControl();
            tabPageSearch = new System.Windows.Forms.TabPage();
            tabPageSerial = new System.Windows.Forms.TabPage();

            headerPictureBox = new System.Windows.Forms.PictureBox();

            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));

            resMan = new ResourceManager(
                "VirtualSerialForIpBridge.Resources.language" /*Don't include resources extension*/,
                typeof(VirtualSerialForIpBridge.Resources.language).Assembly);

            languageComboBox = new ComboBox();

            var selectedLanguage = ReadSetting("language");
            if (selectedLanguage.Equals("Not Found"))
            {
                selectedLanguage = "en";
                AddUpdateAppSettings("language", selectedLanguage);
            }

            cultInfo = CultureInfo.CreateSpecificCulture(selectedLanguage);
            quadWidth = windowWidth / 4 - 20;
            detectedNetworkLabel = new System.Windows.Forms.Label();
            detectedNetworkComboBox = new System.Windows.Forms.ComboBox();
            searchButton = new System.Windows.Forms.Button();
            searchProgressBar = new System.Windows.Forms.ProgressBar();
            searchLabel = new System.Windows.Forms.Label();
            searchListBox = new System.Windows.Forms.ListBox();
            selectedDeviceLabel = new System.Windows.Forms.Label();
            selectedDeviceTextBox = new System.Windows.Forms.TextBox();
            isHttpsCheckBox = new System.Windows.Forms.CheckBox();
            usernameLabel = new System.Windows.Forms.Label();
            usernameTextBox = new System.Windows.Forms.TextBox();
            passwordLabel = new System.Windows.Forms.Label();
            passwordTextBox = new System.Windows.Forms.TextBox();
            testDeviceButton = new System.Windows.Forms.Button();
            labelVirtualPortName = new System.Windows.Forms.Label();
            btnCreatePort = new System.Windows.Forms.Button();
            strPort1 = new System.Windows.Forms.TextBox();
            btnResetBus = new System.Windows.Forms.Button();
            serialPortSettingsGroupBox = new System.Windows.Forms.GroupBox();
            labelVirtualSettings = new System.Windows.Forms.Label();
            textRecv = new System.Windows.Forms.Label();
            labelReceivedBytes = new System.Windows.Forms.Label();
            textSent = new System.Windows.Forms.Label();
            labelSentBytes = new System.Windows.Forms.Label();
            btnSettings = new System.Windows.Forms.Button();
            textBoxVirtualSettings = new System.Windows.Forms.TextBox();
            btnRi = new System.Windows.Forms.Button();
            btnDcd = new System.Windows.Forms.Button();
            btnDsr = new System.Windows.Forms.Button();
            btnCts = new System.Windows.Forms.Button();
            editLog = new System.Windows.Forms.TextBox();
            openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            labelEditLog = new System.Windows.Forms.Label();
            axVSPortAx1 = new AxVSPortLib.AxVSPortAx();
            serialPortSettingsGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize) axVSPortAx1).BeginInit();
            ((System.ComponentModel.ISupportInitialize) headerPictureBox).BeginInit();
            tabControl.SuspendLayout();
            tabPageSearch.SuspendLayout();
            tabPageSerial.SuspendLayout();
            SuspendLayout();

            headerPictureBox.Image = Resources.HeaderImage;
            headerPictureBox.Location = new System.Drawing.Point(0, 0);
            headerPictureBox.Name = "headerPictureBox";
            headerPictureBox.Size = new System.Drawing.Size(windowWidth, 30);
            headerPictureBox.TabIndex = 1;
            headerPictureBox.TabStop = false;

            languageComboBox.Font = this.defaultRegularFont;
            languageComboBox.FormattingEnabled = true;
            languageComboBox.Location = new System.Drawing.Point(windowWidth - 60, 5);
            languageComboBox.Name = "languageComboBox";
            languageComboBox.Size = new System.Drawing.Size(50, 21);
            languageComboBox.Items.Add("EN");
            languageComboBox.Items.Add("HU");
            languageComboBox.Items.Add("DE");
            languageComboBox.SelectedIndex = languageComboBox.Items.IndexOf(selectedLanguage.ToUpper());
            languageComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            languageComboBox.TabStop = false;
            languageComboBox.SelectedValueChanged += new System.EventHandler(this.languageComboBox_selectedValueChanged);

            Controls.Add(languageComboBox);

            //
            // tabControl
            //
            tabControl.Controls.Add(tabPageSearch);
            tabControl.Controls.Add(tabPageSerial);
            tabControl.Cursor = Cursors.Default;
            tabControl.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            tabControl.Font = new System.Drawing.Font("Arial Narrow", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 238);
            tabControl.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            tabControl.ItemSize = new System.Drawing.Size(windowWidth / 2 - 2, 30);
            tabControl.Location = new System.Drawing.Point(0, 30);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new System.Drawing.Size(windowWidth, 310);
            tabControl.SizeMode = TabSizeMode.Fixed;
            tabControl.TabIndex = 0;
            tabControl.DrawItem += new DrawItemEventHandler(this.OnDrawItem);
            //
            // tabPageSearch
            //
            tabPageSearch.Controls.Add(detectedNetworkComboBox);
            tabPageSearch.Controls.Add(detectedNetworkLabel);
            tabPageSearch.Controls.Add(searchButton);
            tabPageSearch.Controls.Add(searchProgressBar);
            tabPageSearch.Controls.Add(searchLabel);
            tabPageSearch.Controls.Add(searchListBox);
            tabPageSearch.Location = new System.Drawing.Point(4, 34);
            tabPageSearch.Name = "tabPageSearch";
            tabPageSearch.Padding = new System.Windows.Forms.Padding(3);
            tabPageSearch.Size = new System.Drawing.Size(windowWidth, 280);
            tabPageSearch.TabIndex = 0;
            tabPageSearch.Text = resMan.GetString("ipBridgeDetector", cultInfo);
            tabPageSearch.UseVisualStyleBackColor = true;
            //
            // tabPageSerial
            //
            tabPageSerial.Controls.Add(labelEditLog);
            tabPageSerial.Controls.Add(editLog);
            tabPageSerial.Controls.Add(strPort1);
            tabPageSerial.Controls.Add(serialPortSettingsGroupBox);
            tabPageSerial.Controls.Add(btnResetBus);
            tabPageSerial.Controls.Add(btnCreatePort);
            tabPageSerial.Controls.Add(labelVirtualPortName);
            tabPageSerial.Location = new System.Drawing.Point(4, 34);
            tabPageSerial.Name = "tabPageSerial";
            tabPageSerial.Padding = new System.Windows.Forms.Padding(3);
            tabPageSerial.Size = new System.Drawing.Size(windowWidth, 280);
            tabPageSerial.TabIndex = 1;
            tabPageSerial.Text = resMan.GetString("virtualSerialPortSettings", cultInfo);
            tabPageSerial.UseVisualStyleBackColor = true;
            //
            // selectedDeviceLabel
            //
            selectedDeviceLabel.Font = this.defaultBoldFont;
            selectedDeviceLabel.AutoSize = true;
            selectedDeviceLabel.Location = new System.Drawing.Point(12, 355);
            selectedDeviceLabel.Name = "selectedDeviceLabel";
            selectedDeviceLabel.Size = new System.Drawing.Size(35, 13);
            selectedDeviceLabel.TabIndex = 1;
            selectedDeviceLabel.Text = resMan.GetString("selectedDevice", cultInfo);
            //
            // selectedDeviceTextBox
            //
            selectedDeviceTextBox.Location = new System.Drawing.Point(getStringWidth(selectedDeviceLabel.Text, selectedDeviceLabel.Font), 355);
            selectedDeviceTextBox.Name = "selectedDeviceTextBox";
            selectedDeviceTextBox.Size = new System.Drawing.Size(100, 20);
            selectedDeviceTextBox.TabIndex = 1;
            //
            // isHttpsCheckBox
            //
            isHttpsCheckBox.AutoSize = true;
            isHttpsCheckBox.Location = new System.Drawing.Point(130 + getStringWidth(selectedDeviceLabel.Text, selectedDeviceLabel.Font), 355);
            isHttpsCheckBox.Name = "isHttpsCheckBox";
            isHttpsCheckBox.Size = new System.Drawing.Size(80, 17);
            isHttpsCheckBox.TabIndex = 0;
            isHttpsCheckBox.Text = "HTTPS";
            isHttpsCheckBox.UseVisualStyleBackColor = true;
            //
            // usernameLabel
            //
            usernameLabel.Font = this.defaultBoldFont;
            usernameLabel.AutoSize = true;
            usernameLabel.Location = new System.Drawing.Point(12, 385);
            usernameLabel.Name = "usernameLabel";
            usernameLabel.Size = new System.Drawing.Size(35, 13);
            usernameLabel.TabIndex = 1;
            usernameLabel.Text = resMan.GetString("uname", cultInfo);
            //
            // usernameTextBox
            //
            usernameTextBox.Location = new System.Drawing.Point(10 + getStringWidth(usernameLabel.Text, usernameLabel.Font), 385);
            usernameTextBox.Name = "usernameTextBox";
            usernameTextBox.Size = new System.Drawing.Size(80, 20);
            usernameTextBox.TabIndex = 1;
            //
            // passwordLabel
            //
            passwordLabel.Font = this.defaultBoldFont;
            passwordLabel.AutoSize = true;
            passwordLabel.Location = new System.Drawing.Point(100 + getStringWidth(usernameLabel.Text, usernameLabel.Font), 385);
            passwordLabel.Name = "passwordLabel";
            passwordLabel.Size = new System.Drawing.Size(35, 13);
            passwordLabel.TabIndex = 1;
            passwordLabel.Text = resMan.GetString("pwd", cultInfo);
            //
            // passwordTextBox
            //
            passwordTextBox.Location = new System.Drawing.Point(100 + getStringWidth(usernameLabel.Text, usernameLabel.Font) + getStringWidth(passwordLabel.Text, passwordLabel.Font), 385);
            passwordTextBox.Name = "passwordTextBox";
            passwordTextBox.Size = new System.Drawing.Size(80, 20);
            passwordTextBox.TabIndex = 1;
            //
            // testDeviceButton
            //
            testDeviceButton.Location = new System.Drawing.Point(205 + getStringWidth(usernameLabel.Text, usernameLabel.Font) + getStringWidth(passwordLabel.Text, passwordLabel.Font), 385);
            testDeviceButton.Name = "testDeviceButton";
            testDeviceButton.Size = new System.Drawing.Size(150, 23);
            testDeviceButton.TabIndex = 2;
            testDeviceButton.Text = resMan.GetString("checkConnection", cultInfo);
            testDeviceButton.UseVisualStyleBackColor = true;
            testDeviceButton.Click += new System.EventHandler(this.testDeviceButton_Click);
            //
            // detectedNetworkLabel
            //
            detectedNetworkLabel.Font = this.defaultBoldFont;
            detectedNetworkLabel.AutoSize = true;
            detectedNetworkLabel.Location = new System.Drawing.Point(6, 8);
            detectedNetworkLabel.Name = "detectedNetworkLabel";
            detectedNetworkLabel.Size = new System.Drawing.Size(35, 13);
            detectedNetworkLabel.TabIndex = 1;
            detectedNetworkLabel.Text = resMan.GetString("discoveredAdapters", cultInfo);
            //
            // detectedNetworkComboBox
            //
            detectedNetworkComboBox.Font = this.defaultRegularFont;
            detectedNetworkComboBox.FormattingEnabled = true;
            detectedNetworkComboBox.Location = new System.Drawing.Point(getStringWidth(detectedNetworkLabel.Text, detectedNetworkLabel.Font), 5);
            detectedNetworkComboBox.Name = "detectedNetworkComboBox";
            detectedNetworkComboBox.Size = new System.Drawing.Size(300, 21);
            detectedNetworkComboBox.TabIndex = 0;
            //
            // searchButton
            //
            searchButton.Font = this.defaultRegularFont;
            searchButton.Location = new System.Drawing.Point(windowWidth - 90, 5);
            searchButton.Name = "searchButton";
            searchButton.Size = new System.Drawing.Size(75, 23);
            searchButton.TabIndex = 2;
            searchButton.Text = resMan.GetString("search", cultInfo);
            searchButton.UseVisualStyleBackColor = true;
            searchButton.Click += new System.EventHandler(this.searchButton_Click);
            //
            // searchProgressBar
            //
            searchProgressBar.Location = new System.Drawing.Point(9, 35);
            searchProgressBar.Name = "searchProgressBar";
            searchProgressBar.Size = new System.Drawing.Size(windowWidth - 24, 13);
            searchProgressBar.TabIndex = 3;
            searchProgressBar.Minimum = 0;
            searchProgressBar.Maximum = 100;
            searchProgressBar.Step = 1;
            searchProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            //
            // searchLabel
            //
            searchLabel.Font = this.defaultBoldFont;
            searchLabel.AutoSize = true;
            searchLabel.Location = new System.Drawing.Point(6, 66);
            searchLabel.Name = "searchLabel";
            searchLabel.Size = new System.Drawing.Size(35, 13);
            searchLabel.TabIndex = 1;
            searchLabel.Text = resMan.GetString("detectedDevices", cultInfo);
            //
            // searchListBox
            //
            searchListBox.Font = this.defaultRegularFont;
            searchListBox.FormattingEnabled = true;
            searchListBox.Location = new System.Drawing.Point(9, 86);
            searchListBox.Name = "searchListBox";
            searchListBox.Size = new System.Drawing.Size(windowWidth - 24, 180);
            searchListBox.TabIndex = 4;
            searchListBox.SelectedValueChanged += new System.EventHandler(this.searchListBox_SelectedValueChanged);
            //
            // labelVirtualPortName
            //
            labelVirtualPortName.Font = this.defaultBoldFont;
            labelVirtualPortName.Location = new System.Drawing.Point(6, 6);
            labelVirtualPortName.Name = "labelVirtualPortName";
            labelVirtualPortName.Size = new System.Drawing.Size(130, 16);
            labelVirtualPortName.TabIndex = 2;
            labelVirtualPortName.Text = resMan.GetString("virtualSerialPort", cultInfo);
            labelVirtualPortName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // strPort1
            //
            strPort1.Font = this.defaultRegularFont;
            strPort1.Location = new System.Drawing.Point(getStringWidth(labelVirtualPortName.Text, labelVirtualPortName.Font), 6);
            strPort1.Name = "strPort1";
            strPort1.Size = new System.Drawing.Size(90, 20);
            strPort1.TabIndex = 6;
            strPort1.Text = "COM6";
            //
            // btnCreatePort
            //
            btnCreatePort.Font = this.defaultRegularFont;
            btnCreatePort.Location = new System.Drawing.Point(strPort1.Location.X+strPort1.Size.Width+10, 6);
            btnCreatePort.Name = "btnCreatePort";
            btnCreatePort.Text = resMan.GetString("createPort", cultInfo);
            btnCreatePort.Size = new System.Drawing.Size(getStringWidth(btnCreatePort.Text, btnCreatePort.Font)+20,20);
            btnCreatePort.TabIndex = 5;
            btnCreatePort.Click += new System.EventHandler(this.btnCreatePort_Click);
            //
            // btnResetBus
            //
            btnResetBus.Font = this.defaultRegularFont;
            btnResetBus.Location = new System.Drawing.Point(strPort1.Location.X+strPort1.Size.Width+10+btnCreatePort.Size.Width+10, 6);
            btnResetBus.Name = "btnResetBus";
            btnResetBus.Text = resMan.GetString("resetBus", cultInfo);
            btnResetBus.Size = new System.Drawing.Size(getStringWidth(btnResetBus.Text, btnResetBus.Font)+20, 20);
            btnResetBus.TabIndex = 9;
            btnResetBus.Click += new System.EventHandler(this.btnResetBus_Click);
            //
            // serialPortSettingsGroupBox
            //
            serialPortSettingsGroupBox.Controls.Add(labelVirtualSettings);
            serialPortSettingsGroupBox.Controls.Add(textRecv);
            serialPortSettingsGroupBox.Controls.Add(labelReceivedBytes);
            serialPortSettingsGroupBox.Controls.Add(textSent);
            serialPortSettingsGroupBox.Controls.Add(labelSentBytes);
            serialPortSettingsGroupBox.Controls.Add(btnSettings);
            serialPortSettingsGroupBox.Controls.Add(textBoxVirtualSettings);
            serialPortSettingsGroupBox.Controls.Add(btnRi);
            serialPortSettingsGroupBox.Controls.Add(btnDcd);
            serialPortSettingsGroupBox.Controls.Add(btnDsr);
            serialPortSettingsGroupBox.Controls.Add(btnCts);
            serialPortSettingsGroupBox.Font = this.defaultRegularFont;
            serialPortSettingsGroupBox.Location = new System.Drawing.Point(6, 37);
            serialPortSettingsGroupBox.Name = "serialPortSettingsGroupBox";
            serialPortSettingsGroupBox.Size = new System.Drawing.Size(windowWidth - 24, 96);
            serialPortSettingsGroupBox.TabIndex = 15;
            serialPortSettingsGroupBox.TabStop = false;
            serialPortSettingsGroupBox.Text = resMan.GetString("serialPortSetting", cultInfo);
            //
            // labelVirtualSettings
            //
            labelVirtualSettings.Font = this.defaultRegularFont;
            labelVirtualSettings.Enabled = false;
            labelVirtualSettings.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            labelVirtualSettings.Location = new System.Drawing.Point(10, 20);
            labelVirtualSettings.Name = "labelVirtualSettings";
            labelVirtualSettings.Size = new System.Drawing.Size(204, 20);
            labelVirtualSettings.TabIndex = 35;
            labelVirtualSettings.Text = resMan.GetString("actualPortSettings", cultInfo)+resMan.GetString("closed", cultInfo);
            //
            // labelSentBytes
            //
            labelSentBytes.Enabled = false;
            labelSentBytes.Font = this.defaultBoldFont;
            labelSentBytes.Location = new System.Drawing.Point(10 + (quadWidth + 10) * 2, 20);
            labelSentBytes.Name = "labelSentBytes";
            labelSentBytes.Size = new System.Drawing.Size(quadWidth-30, 17);
            labelSentBytes.TabIndex = 31;
            labelSentBytes.Text = resMan.GetString("sent", cultInfo);
            labelSentBytes.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // textSent
            //
            textSent.Font = this.defaultRegularFont;
            textSent.Enabled = false;
            textSent.Location = new System.Drawing.Point(10 + (quadWidth + 10) * 2+getStringWidth(labelSentBytes.Text, labelSentBytes.Font), 20);
            textSent.Name = "textSent";
            textSent.Size = new System.Drawing.Size(45, 17);
            textSent.TabIndex = 32;
            textSent.Text = "0";
            textSent.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelReceivedBytes
            //
            labelReceivedBytes.Enabled = false;
            labelReceivedBytes.Font = this.defaultBoldFont;
            labelReceivedBytes.Location = new System.Drawing.Point(10 + (quadWidth + 10) * 3, 20);
            labelReceivedBytes.Name = "labelReceivedBytes";
            labelReceivedBytes.Size = new System.Drawing.Size(quadWidth - 30, 18);
            labelReceivedBytes.TabIndex = 33;
            labelReceivedBytes.Text = resMan.GetString("received", cultInfo);
            labelReceivedBytes.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // textRecv
            //
            textRecv.Font = this.defaultRegularFont;
            textRecv.Enabled = false;
            textRecv.Location = new System.Drawing.Point(10 + (quadWidth + 10) * 3+ getStringWidth(labelReceivedBytes.Text, labelReceivedBytes.Font), 20);
            textRecv.Name = "textRecv";
            textRecv.Size = new System.Drawing.Size(45, 18);
            textRecv.TabIndex = 34;
            textRecv.Text = "0";
            textRecv.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // btnSettings
            //
            btnSettings.Font = this.defaultRegularFont;
            btnSettings.Enabled = false;
            btnSettings.Location = new System.Drawing.Point(10 + (quadWidth + 10) * 3, 43);
            btnSettings.Name = "btnSettings";
            btnSettings.Size = new System.Drawing.Size(quadWidth, 20);
            btnSettings.TabIndex = 5;
            btnSettings.Text = resMan.GetString("setSettings", cultInfo);
            btnSettings.Click += new System.EventHandler(this.btnSettings_Click);
            //
            // textBoxVirtualSettings
            //
            textBoxVirtualSettings.Font = this.defaultRegularFont;
            textBoxVirtualSettings.Enabled = false;
            textBoxVirtualSettings.Location = new System.Drawing.Point(10, 43);
            textBoxVirtualSettings.Name = "textBoxVirtualSettings";
            textBoxVirtualSettings.Size = new System.Drawing.Size(3 * (quadWidth + 10) - 10, 20);
            textBoxVirtualSettings.TabIndex = 4;
            textBoxVirtualSettings.Text = "9600,N,8,1";
            //
            // btnCts
            //
            btnCts.Font = this.defaultRegularFont;
            btnCts.Enabled = false;
            btnCts.Location = new System.Drawing.Point(10, 69);
            btnCts.Name = "btnCts";
            btnCts.Size = new System.Drawing.Size(quadWidth, 20);
            btnCts.TabIndex = 0;
            btnCts.Text = resMan.GetString("setCtsOff", cultInfo);
            btnCts.Click += new System.EventHandler(this.btnCts_Click);
            //
            // btnDsr
            //
            btnDsr.Font = this.defaultRegularFont;
            btnDsr.Enabled = false;
            btnDsr.Location = new System.Drawing.Point(10 + (quadWidth + 10), 69);
            btnDsr.Name = "btnDsr";
            btnDsr.Size = new System.Drawing.Size(quadWidth, 20);
            btnDsr.TabIndex = 1;
            btnDsr.Text = resMan.GetString("setDsrOff", cultInfo);
            btnDsr.Click += new System.EventHandler(this.btnDsr_Click);
            //
            // btnDcd
            //
            btnDcd.Font = this.defaultRegularFont;
            btnDcd.Enabled = false;
            btnDcd.Location = new System.Drawing.Point(10 + (quadWidth + 10) * 2, 69);
            btnDcd.Name = "btnDcd";
            btnDcd.Size = new System.Drawing.Size(quadWidth, 20);
            btnDcd.TabIndex = 2;
            btnDcd.Text = resMan.GetString("setDcdOff", cultInfo);
            btnDcd.Click += new System.EventHandler(this.btnDcd_Click);
            //
            // btnRi
            //
            btnRi.Font = this.defaultRegularFont;
            btnRi.Enabled = false;
            btnRi.Location = new System.Drawing.Point(10 + (quadWidth + 10) * 3, 69);
            btnRi.Name = "btnRi";
            btnRi.Size = new System.Drawing.Size(quadWidth, 20);
            btnRi.TabIndex = 3;
            btnRi.Text = resMan.GetString("setRingOn", cultInfo);
            btnRi.Click += new System.EventHandler(this.btnRi_Click);
            //
            // labelEditLog
            //
            labelEditLog.Font = this.defaultBoldFont;
            labelEditLog.Location = new System.Drawing.Point(6, 137);
            labelEditLog.Name = "labelEditLog";
            labelEditLog.Size = new System.Drawing.Size(100, 16);
            labelEditLog.TabIndex = 25;
            labelEditLog.Text = resMan.GetString("logData", cultInfo);
            labelEditLog.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // editLog
            //
            editLog.Font = this.defaultRegularFont;
            editLog.Location = new System.Drawing.Point(6, 153);
            editLog.Multiline = true;
            editLog.Name = "editLog";
            editLog.ReadOnly = true;
            editLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            editLog.Size = new System.Drawing.Size(windowWidth - 24, 96);
            editLog.TabIndex = 17;
            //
            // axVSPortAx1
            //
            axVSPortAx1.Enabled = true;
            axVSPortAx1.Location = new System.Drawing.Point(90, 309);
            axVSPortAx1.Name = "axVSPortAx1";
            axVSPortAx1.OcxState = (System.Windows.Forms.AxHost.State) (resources.GetObject("axVSPortAx1.OcxState"));
            axVSPortAx1.Size = new System.Drawing.Size(32, 32);
            axVSPortAx1.TabIndex = 27;
            axVSPortAx1.OnSpecialChars +=
                new AxVSPortLib._IVSPortAxEvents_OnSpecialCharsEventHandler(this.axVSPortAx1_OnSpecialChars);
            axVSPortAx1.OnRTS += new AxVSPortLib._IVSPortAxEvents_OnRTSEventHandler(this.axVSPortAx1_OnRTS);
            axVSPortAx1.OnLineControl +=
                new AxVSPortLib._IVSPortAxEvents_OnLineControlEventHandler(this.axVSPortAx1_OnLineControl);
            axVSPortAx1.OnDTR += new AxVSPortLib._IVSPortAxEvents_OnDTREventHandler(this.axVSPortAx1_OnDTR);
            axVSPortAx1.OnHandflow += new AxVSPortLib._IVSPortAxEvents_OnHandflowEventHandler(this.axVSPortAx1_OnHandflow);
            axVSPortAx1.OnBaudRate += new AxVSPortLib._IVSPortAxEvents_OnBaudRateEventHandler(this.axVSPortAx1_OnBaudRate);
            axVSPortAx1.OnBreak += new AxVSPortLib._IVSPortAxEvents_OnBreakEventHandler(this.axVSPortAx1_OnBreak);
            axVSPortAx1.OnRxChar += new AxVSPortLib._IVSPortAxEvents_OnRxCharEventHandler(this.axVSPortAx1_OnRxChar);
            axVSPortAx1.OnRING += new AxVSPortLib._IVSPortAxEvents_OnRINGEventHandler(this.axVSPortAx1_OnRING);
            axVSPortAx1.OnOpenClose +=
                new AxVSPortLib._IVSPortAxEvents_OnOpenCloseEventHandler(this.axVSPortAx1_OnOpenClose);
            axVSPortAx1.OnEvent += new AxVSPortLib._IVSPortAxEvents_OnEventEventHandler(this.axVSPortAx1_OnEvent);
            axVSPortAx1.OnTimeouts += new AxVSPortLib._IVSPortAxEvents_OnTimeoutsEventHandler(this.axVSPortAx1_OnTimeouts);
            //
            // Form1
            //
            Controls.Add(headerPictureBox);
            Controls.Add(tabControl);
            Controls.Add(selectedDeviceLabel);
            Controls.Add(selectedDeviceTextBox);
            Controls.Add(isHttpsCheckBox);
            Controls.Add(usernameLabel);
            Controls.Add(usernameTextBox);
            Controls.Add(passwordLabel);
            Controls.Add(passwordTextBox);
            Controls.Add(testDeviceButton);
            AutoScaleBaseSize = new Size(5, 13);
            ClientSize = new Size(windowWidth, 419);
            Controls.Add(axVSPortAx1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "Form1";
            Text = resMan.GetString("formText", cultInfo);
            Load += new EventHandler(this.Form1_Load);
            Closing += new CancelEventHandler(this.Form1_Closing);
            serialPortSettingsGroupBox.ResumeLayout(false);
            serialPortSettingsGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize) axVSPortAx1).EndInit();
            ResumeLayout(false);
            PerformLayout();


            tabControl.ResumeLayout(false);
            tabPageSearch.PerformLayout();
            tabPageSerial.ResumeLayout(false);

            ((System.ComponentModel.ISupportInitialize) headerPictureBox).EndInit();

            DetectedInterfacesList = new List<string>();
            DetectedDevicesList = new List<string>();
            DetectedBroadcastList = new List<IPAddress>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    DetectedInterfacesList.Add(adapter.Description);
                    for (var i = 0; i < adapter.GetIPProperties().UnicastAddresses.Count; i++)
                    {
                        byte[] tempMask = new byte[4];
                        byte[] tempIp = new byte[4];

                        for (var j = 0; j < 4; j++)
                        {
                            tempMask[j] = (byte) ~adapter.GetIPProperties().UnicastAddresses[i].IPv4Mask.MapToIPv4()
                                .GetAddressBytes()[j];
                            tempIp[j] = (byte) (adapter.GetIPProperties().UnicastAddresses[i].Address.MapToIPv4()
                                                    .GetAddressBytes()[j] | tempMask[j]);
                        }

                        var found = false;
                        var ip = new IPAddress(tempIp);
                        foreach (var cIp in DetectedBroadcastList)
                        {
                            if (cIp.ToString().Equals(ip.ToString())) found = true;
                        }

                        if (!found) DetectedBroadcastList.Add(ip);
                    }
                }

            detectedNetworkComboBox.DataSource = DetectedInterfacesList;
            searchListBox.DataSource = DetectedDevicesList;

            IpBridgeRequest = new IpBridgeWebRequest();
            SerialQueue = new ConcurrentQueue<byte>();
        }

        #endregion

        /// <summary>
        /// Callback for each UDP datagram received during a search. It decodes the reply as ASCII,
        /// hands it to the UI thread, then arms the next receive, so exactly one receive is pending
        /// at a time.
        /// </summary>
        private void Receive(IAsyncResult ar)
        {
            try
            {
                // EndReceive overwrites this endpoint with the sender's address, so the values set
                // here are only a placeholder.
                var remoteEP = new IPEndPoint(IPAddress.Any, 15000);
                var data = udpServer.EndReceive(ar, ref remoteEP);
                var message = Encoding.ASCII.GetString(data);

                // The probe is broadcast to port 2000, where this listener is also bound, so the
                // host can receive its own "PIN#". That echo is dropped, and a device that answers
                // more than once is listed only once. The list is changed on the UI thread, where
                // searchTimer_Tick binds it.
                BeginInvoke(new Action(() =>
                {
                    if (!message.Equals("PIN#") && !DetectedDevicesList.Contains(message)) DetectedDevicesList.Add(message);
                }));

                // Re-arming happens only after a successful receive, so any exception ends the
                // chain of receives.
                StartListening();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The null test stops re-arming once searchTimer_Tick has closed and cleared the client.
        /// When the client is closed while a receive is pending, the EndReceive call in Receive
        /// throws, and its empty catch ends the chain.
        /// </summary>
        private void StartListening()
        {
            if (udpServer != null) udpServer.BeginReceive(Receive, new object());
        }

        /// <summary>
        /// Runs once a second during a search and adds 20 to the progress bar: 0, 20, 40, 60, 80,
        /// 100 after five ticks. The sixth tick closes the listener, so a search listens for
        /// roughly six seconds.
        /// </summary>
        private void searchTimer_Tick(object sender, EventArgs e)
        {
            if (searchProgressBar.Value < 100)
            {
                searchProgressBar.Value += 20;
                // A plain List gives no change notice, so the binding is cleared and set again to
                // make the list box re-read the replies gathered so far.
                searchListBox.DataSource = null;
                searchListBox.DataSource = DetectedDevicesList;
            }
            else
            {
                searchTimer.Stop();
                // The timer is disposed here and a new one is made for each search, so this
                // handler belongs to one search only.
                searchTimer.Dispose();
                udpServer.Close();
                // Clearing the field lets searchButton_Click start a new search.
                udpServer = null;
            }
        }

        /// <summary>
        /// Copies the address out of a chosen reply into the device field. Rebinding the list in
        /// searchTimer_Tick raises this event with no data source or no selection, which the first
        /// test skips.
        /// </summary>
        private void searchListBox_SelectedValueChanged(object sender, EventArgs e)
        {
            if (searchListBox.DataSource != null && searchListBox.SelectedValue != null)
            {
                var selectedSearchElement = searchListBox.SelectedValue.ToString();
                if (selectedSearchElement.Contains("IP:"))
                {
                    var selectedIp = selectedSearchElement.Substring(selectedSearchElement.IndexOf("IP: ") + 4);
                    selectedIp = selectedIp.Substring(0, selectedIp.IndexOf(' ') - 1);
                    selectedDeviceTextBox.Text = selectedIp;
                }
            }
        }

        /// <summary>
        /// Logs in to the device, or checks the stored session, and logs the result text. It is
        /// called on a pool thread by the test button and directly on the UI thread by
        /// btnCreatePort_Click, which then reads SessionId afterwards.
        /// </summary>
        private void CheckIpBridge(string ip)
        {
            var username = usernameTextBox.Text;
            var password = passwordTextBox.Text;

            // All three fields must be non-empty; otherwise only a hint is logged and no request
            // is made.
            if (ip.Equals(String.Empty) || username.Equals(String.Empty) || password.Equals(String.Empty))
            {
                AddLog(resMan.GetString("ipUnamePwd", cultInfo));
            }
            else
            {
                this.AddLog(resMan.GetString("connectingTo", cultInfo)+ip);

                String ret = null;
                // An existing SessionId is reused through CheckSession instead of logging in
                // again.
                if ((SessionId != null))
                {
                    ret = IpBridgeRequest.CheckSession(ip, SessionId, isHttpsCheckBox.Checked);
                }
                else
                {
                    ret = IpBridgeRequest.Login(ip, username, password, isHttpsCheckBox.Checked);
                }

                this.AddLog(resMan.GetString("connectResult", cultInfo)+ret);
            }
        }

        /// <summary>
        /// Sender loop: every 50 ms it passes the whole queue to SendSerialData whenever the queue
        /// holds bytes. Any result other than "OK" is logged, and the loop continues. Unlike the
        /// read loop it does not compare transfer rounds; only isTransmitting and SessionId end it.
        /// </summary>
        private async Task SendDataToIpBridge(string ip)
        {
            while (isTransmitting && SessionId != null)
            {
                int len;
                if (!(SerialQueue.IsEmpty))
                {
                    String ret = IpBridgeRequest.SendSerialData(ip, SessionId, SerialQueue, isHttpsCheckBox.Checked, out len);
                    if (!ret.Equals("OK"))
                    {
                        AddLog(resMan.GetString("errorSendingData", cultInfo) +ret);
                    }
                }
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Waits only when the device returned no data, so reads follow each other directly while
        /// data keeps arriving. A loop of an earlier port (round) ends when its pending read returns.
        /// </summary>
        private async Task ReadDataFromIpBridge(string ip, int round)
        {
            byte[] output;
            // The round test ends a loop started for an earlier port as soon as a newer port has
            // been created.
            while (isTransmitting && (SessionId != null) && round == transferRound)
            {
                output = IpBridgeRequest.ReceiveSerialData(ip, SessionId, isHttpsCheckBox.Checked);
                // Round is checked again after the blocking request, so data that arrives after a
                // newer port took over is not written into that port.
                if (output != null && round == transferRound)
                {
                    axVSPortAx1.WriteArray(output);
                    // Bytes coming from the device count as sent, because they go out of the
                    // virtual port to the serial application.
                    SentBytes += output.Length;
                    SetTransmitBytes(Convert.ToString(SentBytes));
                }
                else
                {
                    await Task.Delay(50);
                }
            }
        }

        /// <summary>
        /// The address is read on the UI thread before the check moves to a pool thread. A second
        /// click while a check runs only logs a notice.
        /// </summary>
        private void testDeviceButton_Click(object sender, EventArgs e)
        {
            var ip = selectedDeviceTextBox.Text;
            if (!isTestDeviceRunning)
            {
                isTestDeviceRunning = true;
                Task.Run(() =>
                {
                    CheckIpBridge(ip);
                    isTestDeviceRunning = false;
                });
            }
            else
            {
                AddLog(resMan.GetString("alreadyConnecting",cultInfo) + ip);
            }
        }

        /// <summary>
        /// Starts a device search when none is running. It binds the listener first and then sends
        /// the text "PIN#" to port 2000 of every broadcast address, so replies cannot arrive before
        /// anything is listening. Failures for single addresses are ignored, so one bad adapter
        /// does not stop the rest.
        /// </summary>
        private void searchButton_Click(object sender, EventArgs e)
        {
            if (udpServer == null)
            {
                AddLog(resMan.GetString("searchingDevice", cultInfo));
                // Binding port 2000 throws if another socket already holds it. The null test above
                // keeps this form from binding it twice.
                udpServer = new UdpClient(2000);
                DetectedDevicesList.Clear();

                // Send Datagram
                var udpClient = new UdpClient();
                // Sending to a broadcast address needs EnableBroadcast set on the socket.
                udpClient.EnableBroadcast = true;
                foreach (var ip in DetectedBroadcastList)
                    try
                    {
                        var remoteNetworkEndPoint = new IPEndPoint(ip, 2000);

                        var data = Encoding.ASCII.GetBytes("PIN#");

                        udpClient.Send(data, data.Length, remoteNetworkEndPoint);
                    }
                    catch (Exception)
                    {
                    }

                udpClient.Close();

                StartListening();
                searchProgressBar.Value = 0;
                // The progress bar is reset to 0 above, so searchTimer_Tick counts five steps of
                // 20 from a clean start.
                searchTimer = new Timer();
                searchTimer.Enabled = true;
                searchTimer.Interval = 1000;
                searchTimer.Start();
                searchTimer.Tick += new EventHandler(searchTimer_Tick);
            }
            else
            {
                AddLog(resMan.GetString("alreadySearching", cultInfo));
            }
        }

        /// <summary>
        ///     The main entry point for the application.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.Run(new Form1());
        }
        

        /// <summary>
        /// Any thread may call this. Off the UI thread it re-invokes itself through Invoke, which
        /// blocks until the UI thread has appended the line.
        /// </summary>
        private void AddLog(string Str)
        {
            if (this.InvokeRequired) {
                this.Invoke(new Action<string>(AddLog), new object[] { Str });
                return;
            }
            // Each line is stamped with the current culture's long time pattern ("T").
            editLog.AppendText(DateTime.Now.ToString("T") + " - " + Str + "\r\n");
            // Putting the caret at the end scrolls the read-only log to the newest line.
            editLog.Select(editLog.TextLength, 0);
        }

        /// <summary>
        /// Marshals the sent-byte count to the UI thread, because ReadDataFromIpBridge updates it
        /// from a pool thread.
        /// </summary>
        private void SetTransmitBytes(string Str)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(SetTransmitBytes), new object[] { Str });
                return;
            }
            textSent.Text = Str;
        }

        /// <summary>
        /// Enable = true means no port exists: the port name can be edited, and the port controls
        /// are disabled. Enable = false means a port exists: the port controls are enabled, and the
        /// four line buttons are relabelled from the current line states. Removing the port also
        /// resets both byte counters and their labels.
        /// </summary>
        private void EnableControl(bool Enable)
        {
            strPort1.Enabled = Enable;

            btnCts.Enabled     = !Enable;
            btnDcd.Enabled     = !Enable;
            btnDsr.Enabled     = !Enable;
            btnRi.Enabled      = !Enable;

            labelVirtualSettings.Enabled = !Enable;
            labelSentBytes.Enabled = !Enable;
            textSent.Enabled       = !Enable;
            labelReceivedBytes.Enabled = !Enable;
            textRecv.Enabled       = !Enable;

            textBoxVirtualSettings.Enabled = !Enable;

            btnSettings.Enabled = !Enable;
            if (!Enable)
            {
                // The caption offers the opposite of the current state; for example, Cts = true
                // gives the "set" text, then "CTS ", then the "off" text.
                btnCts.Text = resMan.GetString("set", cultInfo) + "CTS " + (Cts ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnDsr.Text = resMan.GetString("set", cultInfo) + "DSR "     + (Dsr ?  resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnDcd.Text = resMan.GetString("set", cultInfo) + "DCD "     + (Dcd ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnRi.Text = resMan.GetString("set", cultInfo) + "Ring "    + (Ri ?  resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
            }
            else
            {
                SentBytes = 0;
                RecvBytes = 0;
                textSent.Text = "0";
                textRecv.Text = "0";
            }

        }


        /// <summary>
        /// These line states match the startup captions, where CTS, DSR and DCD offer "off" and
        /// RING offers "on". The counters start at zero.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            Cts = true;
            Dsr = true;
            Dcd = true;
            Ri = false;

            SentBytes = 0;
            RecvBytes = 0;

            AddLog(resMan.GetString("programStarted", cultInfo));
        }

        /// <summary>
        /// Saves the chosen language in lower case, for example "HU" becomes "hu", and rebuilds the
        /// culture from it. It then reloads every caption, and re-places the controls whose
        /// position depends on caption width.
        /// </summary>
        private void languageComboBox_selectedValueChanged(object sender, EventArgs e)
        {
            // The index is -1 when nothing is selected, for example when the stored language is
            // not one of the three items.
            if (languageComboBox.SelectedIndex >= 0)
            {
                var selectedLanguage = languageComboBox.Items[languageComboBox.SelectedIndex].ToString().ToLower();
                AddUpdateAppSettings("language", selectedLanguage);
                cultInfo = CultureInfo.CreateSpecificCulture(selectedLanguage);

                tabPageSearch.Text = resMan.GetString("ipBridgeDetector", cultInfo);
                tabPageSerial.Text = resMan.GetString("virtualSerialPortSettings", cultInfo);
                tabControl.Refresh();
                selectedDeviceLabel.Text = resMan.GetString("selectedDevice", cultInfo);
                usernameLabel.Text = resMan.GetString("uname", cultInfo);
                passwordLabel.Text = resMan.GetString("pwd", cultInfo);
                testDeviceButton.Text = resMan.GetString("checkConnection", cultInfo);
                detectedNetworkLabel.Text = resMan.GetString("discoveredAdapters", cultInfo);
                searchButton.Text = resMan.GetString("search", cultInfo);
                searchLabel.Text = resMan.GetString("detectedDevices", cultInfo);
                labelVirtualPortName.Text = resMan.GetString("virtualSerialPort", cultInfo);
                // The create button shows the delete caption while a port exists, so the toggle
                // keeps its meaning after a language change.
                btnCreatePort.Text = resMan.GetString(axVSPortAx1.IsCreated ? "deletePort" : "createPort", cultInfo);
                btnResetBus.Text = resMan.GetString("resetBus", cultInfo);
                serialPortSettingsGroupBox.Text = resMan.GetString("serialPortSetting", cultInfo);
                // BuildPortSettings is called again so the settings label is rebuilt in the new
                // language.
                BuildPortSettings();
                labelReceivedBytes.Text = resMan.GetString("received", cultInfo);
                labelSentBytes.Text = resMan.GetString("sent", cultInfo);
                btnSettings.Text = resMan.GetString("setSettings", cultInfo);
                btnRi.Text = resMan.GetString("set", cultInfo) + "Ring " + (Ri ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnDcd.Text = resMan.GetString("set", cultInfo) + "DCD " + (Dcd ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnDsr.Text = resMan.GetString("set", cultInfo) + "DSR " + (Dsr ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                btnCts.Text = resMan.GetString("set", cultInfo) + "CTS " + (Cts ? resMan.GetString("off", cultInfo) : resMan.GetString("on", cultInfo));
                labelEditLog.Text = resMan.GetString("logData", cultInfo);
                this.Text = resMan.GetString("formText", cultInfo);

                detectedNetworkComboBox.Location = new System.Drawing.Point(getStringWidth(detectedNetworkLabel.Text, detectedNetworkLabel.Font), 5);
                selectedDeviceTextBox.Location = new System.Drawing.Point(getStringWidth(selectedDeviceLabel.Text, selectedDeviceLabel.Font), 355);
                isHttpsCheckBox.Location = new System.Drawing.Point(130 + getStringWidth(selectedDeviceLabel.Text, selectedDeviceLabel.Font), 355);
                usernameTextBox.Location = new System.Drawing.Point(10 + getStringWidth(usernameLabel.Text, usernameLabel.Font), 385);
                passwordLabel.Location = new System.Drawing.Point(100 + getStringWidth(usernameLabel.Text, usernameLabel.Font), 385);
                passwordTextBox.Location = new System.Drawing.Point(100 + getStringWidth(usernameLabel.Text, usernameLabel.Font) + getStringWidth(passwordLabel.Text, passwordLabel.Font), 385);
                testDeviceButton.Location = new System.Drawing.Point(205 + getStringWidth(usernameLabel.Text, usernameLabel.Font) + getStringWidth(passwordLabel.Text, passwordLabel.Font), 385);

                strPort1.Location = new System.Drawing.Point(10 + getStringWidth(labelVirtualPortName.Text, labelVirtualPortName.Font), 6);
                btnCreatePort.Size = new System.Drawing.Size(getStringWidth(btnCreatePort.Text, btnCreatePort.Font), 20);
                // The button is moved after its text has changed, then sized from that text plus
                // 20 pixels; the reset button is placed after it using that new width.
                btnCreatePort.Location = new System.Drawing.Point(strPort1.Location.X + strPort1.Size.Width + 10, 6);
                btnCreatePort.Size = new System.Drawing.Size(getStringWidth(btnCreatePort.Text, btnCreatePort.Font)+20, 20);
                btnResetBus.Location = new System.Drawing.Point(strPort1.Location.X + strPort1.Size.Width + 10 + btnCreatePort.Size.Width + 10, 6);
                btnResetBus.Size = new System.Drawing.Size(getStringWidth(btnResetBus.Text, btnResetBus.Font)+20, 20);

                textSent.Location = new System.Drawing.Point(10 + (quadWidth + 10) * 2 + getStringWidth(labelSentBytes.Text, labelSentBytes.Font), 20);
                textRecv.Location = new System.Drawing.Point(10 + (quadWidth + 10) * 3 + getStringWidth(labelReceivedBytes.Text, labelReceivedBytes.Font), 20);
            }
        }

        /// <summary>
        /// Toggles the virtual port. With no port, it creates one, checks the device, and starts
        /// both transfer loops when a session exists. With a port, it stops the loops and deletes
        /// the port unless an application still holds it open.
        /// </summary>
        private void btnCreatePort_Click(object sender, EventArgs e)
        {
            String ip = selectedDeviceTextBox.Text;
            String username = usernameTextBox.Text;
            String password = passwordTextBox.Text;

            // Without an address, user name and password, nothing is created or deleted.
            if (ip.Equals(String.Empty) || username.Equals(String.Empty) || password.Equals(String.Empty))
            {
                AddLog(resMan.GetString("ipUnamePwd", cultInfo));
            } else {
                Byte res;
                while (!SerialQueue.IsEmpty) SerialQueue.TryDequeue(out res);
                SubscribeTimestamp = "0";
                if (axVSPortAx1.IsCreated)
                {
                    // Clearing this flag makes both transfer loops leave their while loops on
                    // their next pass. While an application holds the port open, the port and the
                    // loops stay.
                    isTransmitting = axVSPortAx1.IsOpened;
                    // Delete is tried only when no application has the port open. A failed or
                    // refused delete leaves the port and shows a warning.
                    if (!axVSPortAx1.IsOpened && axVSPortAx1.Delete())
                    {
                        btnResetBus.Enabled = true;
                        btnCreatePort.Text = resMan.GetString("createPort", cultInfo);
                        EnableControl(true);
                        AddLog(resMan.GetString("deletePort", cultInfo) + ": " + strPort1.Text);
                    }
                    else
                    {
                        MessageBox.Show(resMan.GetString("portCannotDeleted", cultInfo), resMan.GetString("warning", cultInfo), MessageBoxButtons.OK);
                    }
                }
                else
                {
                    // CreatePort is tried first, and Attach is the fallback when it returns false.
                    if (axVSPortAx1.CreatePort(strPort1.Text) || axVSPortAx1.Attach(strPort1.Text))
                    {
                        // Resetting the bus stays disabled while this form owns a port.
                        btnResetBus.Enabled = false;
                        btnCreatePort.Text = resMan.GetString("deletePort", cultInfo);
                        EnableControl(false);
                        AddLog(resMan.GetString("createPort", cultInfo) + ": " + strPort1.Text);
                        axVSPortAx1.SetWiring(32, 16, 0, 0);

                        BuildPortSettings();

                        isTransmitting = true;
                        // A new round makes any read loop from an earlier port exit, and the new
                        // read loop keeps this value.
                        var round = ++transferRound;

                        // This runs on the UI thread and blocks it until the device answers.
                        CheckIpBridge(ip);

                        // The loops start only when the check left a session.
                        if (SessionId != null)
                        {
                            Task.Run(async () =>
                            {
                                await SendDataToIpBridge(ip);
                            });

                            Task.Run(async () =>
                            {
                                await ReadDataFromIpBridge(ip, round);
                            });
                        }
                        else
                        {
                            // Without a session the new port is removed again, so no port is left
                            // without a device behind it.
                            if (axVSPortAx1.IsCreated)
                            {
                                isTransmitting = false;
                                if (!axVSPortAx1.IsOpened && axVSPortAx1.Delete())
                                {
                                    btnResetBus.Enabled = true;
                                    btnCreatePort.Text = resMan.GetString("createPort", cultInfo);
                                    EnableControl(true);
                                    AddLog(resMan.GetString("deletePort", cultInfo) + ": " + strPort1.Text);
                                }
                                else
                                {
                                    MessageBox.Show(resMan.GetString("portCannotDeleted", cultInfo), resMan.GetString("warning", cultInfo), MessageBoxButtons.OK);
                                }
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(resMan.GetString("cannotCreatePort", cultInfo), resMan.GetString("warning", cultInfo), MessageBoxButtons.OK);
                    }
                }
            }
        }

        /// <summary>
        /// Logs whether the component's bus reset succeeded.
        /// </summary>
        private void btnResetBus_Click(object sender, EventArgs e)
        {
            if (!axVSPortAx1.ResetBus())
            {
                AddLog(resMan.GetString("cannotResetBus", cultInfo));
            }
            else
            {
                AddLog(resMan.GetString("resetBus", cultInfo));
            }
        }

        /// <summary>
        /// Each line button flips its state, sends it to the port, and calls EnableControl(false)
        /// only to relabel the four buttons.
        /// </summary>
        private void btnCts_Click(object sender, EventArgs e)
        {
            Cts = !Cts;
            axVSPortAx1.SetCTS(Cts);

            EnableControl(false);
        }

        private void btnDsr_Click(object sender, EventArgs e)
        {
            Dsr = !Dsr;
            axVSPortAx1.SetDSR(Dsr);

            EnableControl(false);
        }

        private void btnDcd_Click(object sender, EventArgs e)
        {
            Dcd = !Dcd;
            axVSPortAx1.SetDCD(Dcd);

            EnableControl(false);
        }

        private void btnRi_Click(object sender, EventArgs e)
        {
            Ri = !Ri;
            axVSPortAx1.SetRING(Ri);

            EnableControl(false);
        }

        /// <summary>
        /// The baud, flow and line-control events all rebuild the settings label, so it follows
        /// changes made by the serial application.
        /// </summary>
        private void axVSPortAx1_OnBaudRate(object sender, AxVSPortLib._IVSPortAxEvents_OnBaudRateEvent e)
        {
            BuildPortSettings();
        }

        private void axVSPortAx1_OnDTR(object sender, AxVSPortLib._IVSPortAxEvents_OnDTREvent e)
        {
        }

        private void axVSPortAx1_OnEvent(object sender, AxVSPortLib._IVSPortAxEvents_OnEventEvent e)
        {
        }

        private void axVSPortAx1_OnHandflow(object sender, AxVSPortLib._IVSPortAxEvents_OnHandflowEvent e)
        {
            BuildPortSettings();
        }

        private void axVSPortAx1_OnLineControl(object sender, AxVSPortLib._IVSPortAxEvents_OnLineControlEvent e)
        {
            BuildPortSettings();
        }

        /// <summary>
        /// Logs open and close, framed by dashed lines. On open it also logs the opening
        /// application's path when the component reports one.
        /// </summary>
        private void axVSPortAx1_OnOpenClose(object sender, AxVSPortLib._IVSPortAxEvents_OnOpenCloseEvent e)
        {
            AddLog("---------------------------------------");
            AddLog(resMan.GetString("virtualSerialPort", cultInfo) + strPort1.Text + " " + (e.opened ? resMan.GetString("opened", cultInfo) : resMan.GetString("closed", cultInfo)));
            AddLog("---------------------------------------");
            if (e.opened)
                if (axVSPortAx1.PortOpenAppPath.Length != 0)
                    AddLog(resMan.GetString("application", cultInfo) + axVSPortAx1.PortOpenAppPath);
        }

        private void axVSPortAx1_OnRTS(object sender, AxVSPortLib._IVSPortAxEvents_OnRTSEvent e)
        {
        }

        /// <summary>
        /// Copies the bytes the serial application wrote into SerialQueue one at a time, for
        /// SendDataToIpBridge to pick up. An empty read returns before the counter changes.
        /// </summary>
        private void axVSPortAx1_OnRxChar(object sender, AxVSPortLib._IVSPortAxEvents_OnRxCharEvent e)
        {
            var output = axVSPortAx1.ReadArray(e.count) as byte[];
            int i;

            var len = output.Length;
            if (len == 0) return;
            for (i = 0; i < len; i++)
            {
                SerialQueue.Enqueue(output[i]);
            }
            
            // Bytes read from the port count as received, because they came into the port from the
            // serial application.
            RecvBytes += len;
            textRecv.Text = Convert.ToString(RecvBytes);
        }

        private void axVSPortAx1_OnSpecialChars(object sender, AxVSPortLib._IVSPortAxEvents_OnSpecialCharsEvent e)
        {
        }

        private void axVSPortAx1_OnTimeouts(object sender, AxVSPortLib._IVSPortAxEvents_OnTimeoutsEvent e)
        {
        }

        /// <summary>
        /// Asks before closing only when an application has the port open; answering No cancels the
        /// close. In every other case the port is deleted on the way out.
        /// </summary>
        private void Form1_Closing(object sender, CancelEventArgs e)
        {
            if (axVSPortAx1.IsOpened)
                if (MessageBox.Show(resMan.GetString("openQuestion", cultInfo), resMan.GetString("warning", cultInfo), MessageBoxButtons.YesNo,
                        MessageBoxIcon.Exclamation) == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }

            axVSPortAx1.Delete();
        }

        private void axVSPortAx1_OnBreak(object sender, AxVSPortLib._IVSPortAxEvents_OnBreakEvent e)
        {
        }

        private void axVSPortAx1_OnRING(object sender, AxVSPortLib._IVSPortAxEvents_OnRINGEvent e)
        {
        }


        /// <summary>
        /// Writes the port's current settings as "baud,parity,databits,stopbits[,flow]" after a
        /// caption, or the closed text when no application has it open. For baud 9600, parity 0, 8
        /// data bits and StopBits 0 the suffix is "9600,N,8,1".
        /// </summary>
        private void BuildPortSettings()
        {
            string str;

            if (axVSPortAx1.IsOpened)
            {
                str = resMan.GetString("actualPortSettings", cultInfo) + Convert.ToString(axVSPortAx1.Baudrate);
                // Parity codes 0 to 4 map to N, O, E, M and S, the same mapping btnSettings_Click
                // writes; any other code adds no parity letter.
                switch (axVSPortAx1.Parity)
                {
                    case 0:
                        str = str + ",N";
                        break;
                    case 1:
                        str = str + ",O";
                        break;
                    case 2:
                        str = str + ",E";
                        break;
                    case 3:
                        str = str + ",M";
                        break;
                    case 4:
                        str = str + ",S";
                        break;
                }

                str = str + "," + axVSPortAx1.Databits;
                // StopBits 0 shows as "1", and any other value shows as "2".
                str = str + "," + (axVSPortAx1.StopBits == 0 ? "1" : "2");

                // These masks match the pairs btnSettings_Click writes. 0x01 with 0x43 gives X.
                // 0x1a with 0x80 gives P, because 0x80 & 0x03 is 0, not 3. The default 0x01 with
                // 0x40 gives no suffix, since 0x40 & 0x43 is 0x40, not 0x43.
                var tempHandShake = axVSPortAx1.ControlHandShake;
                var tempReplace = axVSPortAx1.FlowReplace;

                // Check if flow control is XON/XOFF
                if ((tempHandShake & 0x01) == 0x01 && (tempReplace & 0x43) == 0x43)
                    str = str + ",X";
                // Check if flow control is Hardware
                else if ((tempHandShake & 0x1a) == 0x1a && (tempReplace & 0x80) == 0x80 && (tempReplace & 0x03) != 0x03)
                    str = str + ",P";

                labelVirtualSettings.Text = str;
            }
            else
                labelVirtualSettings.Text = resMan.GetString("actualPortSettings", cultInfo) + resMan.GetString("closed", cultInfo);
        }

        /// <summary>
        /// Parses the settings text and writes baud, parity, data bits, stop bits and flow control
        /// to the port, then refreshes the label. For "9600,e,7,2,x", upper-casing gives baud 9600,
        /// parity 2, 7 data bits, StopBits 2, and flow pair 0x01/0x43.
        /// </summary>
        private void btnSettings_Click(object sender, EventArgs e)
        {
            if (textBoxVirtualSettings.Text.Length == 0) return;

            textBoxVirtualSettings.Text = textBoxVirtualSettings.Text.ToUpper();
            // Expected format is "baud,parity,databits,stopbits[,flow]". At least three commas are
            // needed, because the baud, parity and data-bit fields are each cut at the next comma.
            // Text of another form is not applied.
            if (!Regex.IsMatch(textBoxVirtualSettings.Text, @"^\s*\d{1,9}\s*,[^,]+,\s*\d{1,9}\s*,[^,]+(,.+)?$")) return;
            // The format check above guarantees this comma exists, and the baud field has at most
            // nine digits, so Convert.ToInt32 cannot overflow.
            var end = textBoxVirtualSettings.Text.IndexOf(",", 0);
            var newStr = textBoxVirtualSettings.Text.Substring(0, end);
            axVSPortAx1.Baudrate = Convert.ToInt32(newStr);

            var start = end + 1;
            end = textBoxVirtualSettings.Text.IndexOf(",", start);
            newStr = textBoxVirtualSettings.Text.Substring(start, end - start);

            // P, Q and R are accepted but leave parity unchanged; any other letter not listed also
            // leaves it unchanged.
            switch (newStr[0])
            {
                case 'N':
                    axVSPortAx1.Parity = 0;
                    break;
                case 'O':
                    axVSPortAx1.Parity = 1;
                    break;
                case 'E':
                    axVSPortAx1.Parity = 2;
                    break;
                case 'M':
                    axVSPortAx1.Parity = 3;
                    break;
                case 'S':
                    axVSPortAx1.Parity = 4;
                    break;
                case 'P':
                    break;
                case 'Q':
                    break;
                case 'R':
                    break;
            }

            start = end + 1;
            end = textBoxVirtualSettings.Text.IndexOf(",", start);
            newStr = textBoxVirtualSettings.Text.Substring(start, end - start);
            axVSPortAx1.Databits = Convert.ToInt32(newStr);

            start = end + 1;
            end = textBoxVirtualSettings.Text.IndexOf(",", start);

            // A fifth field exists only if a fourth comma is found. "9600,N,8,1" has none, so it
            // takes the other branch with default flow control.
            if(end != -1)
            {
                newStr = textBoxVirtualSettings.Text.Substring(start, end - start);
                // A stop-bit field starting with '1' sets 0; anything else sets 2.
                axVSPortAx1.StopBits = newStr[0] == '1' ? 0 : 2;

                start = end + 1;
                newStr = textBoxVirtualSettings.Text.Substring(start);

                // P selects the pair 0x1a/0x80 and X selects 0x01/0x43. Any other letter gets the
                // same 0x01/0x40 pair that the four-field form uses.
                switch (newStr[0])
                {
                    case 'P': //hardware
                        axVSPortAx1.ControlHandShake = 0x1a;
                        axVSPortAx1.FlowReplace = 0x80;
                        break;
                    case 'X':
                        axVSPortAx1.ControlHandShake = 0x01;
                        axVSPortAx1.FlowReplace = 0x43;
                        break;
                    default:
                        axVSPortAx1.ControlHandShake = 0x01;
                        axVSPortAx1.FlowReplace = 0x40;
                        break;
                }
            } else {
                newStr = textBoxVirtualSettings.Text.Substring(start);
                axVSPortAx1.StopBits = newStr[0] == '1' ? 0 : 2;
                axVSPortAx1.ControlHandShake = 0x01;
                axVSPortAx1.FlowReplace = 0x40;
            }

            // Rebuilding the label shows the values as the port reports them, which stay "closed"
            // until an application opens the port.
            BuildPortSettings();
        }
    }
}
