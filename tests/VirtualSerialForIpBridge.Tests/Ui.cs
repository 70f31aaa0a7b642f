using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using CSExample;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VirtualSerialForIpBridge.Tests
{
    /// <summary>
    /// One UI thread for the whole run, with its message loop; each test starts a Form1 on it as
    /// Main does and reaches the controls by their names.
    /// </summary>
    internal static class Ui
    {
        private static readonly Form Host = StartHost();

        private static Form StartHost()
        {
            Form host = null;
            Exception error = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                try
                {
                    // Mono's System.Drawing opens an X connection and closes it at once as it starts;
                    // Xvfb may drop a connection opened right after that, so WinForms opens its own later.
                    new System.Drawing.Bitmap(1, 1).Dispose();
                    Thread.Sleep(500);
                    host = new Form();
                    var handle = host.Handle;
                }
                catch (Exception e)
                {
                    error = e;
                }
                ready.Set();
                if (error == null) Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            if (error != null) throw error;
            return host;
        }

        public static T Run<T>(Func<T> f)
        {
            return (T)Host.Invoke(f);
        }

        public static void Run(Action a)
        {
            Host.Invoke(a);
        }

        public static Form1 Start()
        {
            Form1.SessionId = null;
            return Run(() =>
            {
                var form = new Form1();
                form.Show();
                return form;
            });
        }

        public static T Find<T>(this Form1 form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        public static string TextOf(this Form1 form, string name)
        {
            return Run(() => form.Find<Control>(name).Text);
        }

        public static void SetText(this Form1 form, string name, string text)
        {
            Run(() => form.Find<Control>(name).Text = text);
        }

        public static void Press(this Form1 form, string name)
        {
            Run(() =>
            {
                // A button is clicked only while it is visible, as for a user: its tab comes first.
                var button = form.Find<Button>(name);
                for (Control c = button; c != null; c = c.Parent)
                {
                    var page = c as TabPage;
                    if (page != null) form.Find<TabControl>("tabControl").SelectedTab = page;
                }
                button.PerformClick();
            });
        }

        public static void WaitForLog(this Form1 form, string text)
        {
            WaitFor(() => form.TextOf("editLog").Contains(text), "log line " + text);
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            var until = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The language in the config file the next start reads; Mono keeps what it read at the
        /// first start, so the file is read anew.
        /// </summary>
        public static string SavedLanguage()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            Assert.Equal(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, config.FilePath);
            return config.AppSettings.Settings["language"].Value;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
