using System;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using AxVSPortLib;
using CSExample;
using IpBridge;
using Xunit;

namespace VirtualSerialForIpBridge.Tests
{
    /// <summary>The jobs that need the device, with the device stand-in on 127.0.0.1.</summary>
    public class DeviceTests : IDisposable
    {
        private readonly int devicePort = Ui.FreePort();
        private readonly Device device;
        private readonly Form1 form = Ui.Start();

        public DeviceTests()
        {
            device = new Device("admin", "secret", "127.0.0.1", devicePort, 0);
            form.SetText("selectedDeviceTextBox", "127.0.0.1:" + devicePort);
            form.SetText("usernameTextBox", "admin");
            form.SetText("passwordTextBox", "secret");
        }

        public void Dispose()
        {
            Ui.Run(form.Close);
            device.Dispose();
        }

        private AxVSPortAx Port
        {
            get { return Ui.Run(() => form.Find<AxVSPortAx>("axVSPortAx1")); }
        }

        private void CreatePort(string name)
        {
            form.SetText("strPort1", name);
            form.Press("btnCreatePort");
            Assert.True(Ui.Run(() => Port.IsCreated));
            Assert.NotNull(Form1.SessionId);
        }

        private TcpClient OpenPort(int number)
        {
            var application = new TcpClient("127.0.0.1", 20000 + number);
            application.ReceiveTimeout = 20000;
            form.WaitForLog("opened");
            return application;
        }

        [Fact]
        public void CheckTheConnectionLogsTheResult()
        {
            form.SetText("passwordTextBox", "wrong");
            Ui.Run(() =>
            {
                form.Press("testDeviceButton");
                form.Press("testDeviceButton");
            });
            form.WaitForLog("Connected!!Wrong username or password");
            Assert.Contains("already connecting", form.TextOf("editLog"));
            Assert.Null(Form1.SessionId);

            form.SetText("passwordTextBox", "secret");
            Ui.WaitFor(() =>
            {
                form.SetText("editLog", "");
                form.Press("testDeviceButton");
                return !form.TextOf("editLog").Contains("already connecting");
            }, "the first check to end");
            form.WaitForLog("Connected!!OK");
            Assert.NotNull(Form1.SessionId);
        }

        [Fact]
        public void BytesGoThroughTheDeviceBothWaysThenTheButtonDeletesThePort()
        {
            CreatePort("COM21");
            Assert.True(Ui.Run(() => form.Find<Button>("btnCts").Enabled));
            Assert.Equal("delete port", form.TextOf("btnCreatePort"));

            using (var application = OpenPort(21))
            {
                form.WaitForLog("Application127.0.0.1:");
                var hello = Encoding.ASCII.GetBytes("hello");
                application.GetStream().Write(hello, 0, hello.Length);
                var echo = new byte[5];
                var read = 0;
                while (read < 5) read += application.GetStream().Read(echo, read, 5 - read);
                Assert.Equal("hello", Encoding.ASCII.GetString(echo));
                Ui.WaitFor(() => form.TextOf("textSent") == "5", "Sent counter");
                Assert.Equal("5", form.TextOf("textRecv"));
            }
            form.WaitForLog("closed");

            form.Press("btnCreatePort");
            Assert.False(Ui.Run(() => Port.IsCreated));
            Assert.Equal("create port", form.TextOf("btnCreatePort"));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 20021));
        }

        [Fact]
        public void WithoutASessionThePortIsRemovedAgain()
        {
            form.SetText("passwordTextBox", "wrong");
            form.SetText("strPort1", "COM22");
            form.Press("btnCreatePort");
            Assert.False(Ui.Run(() => Port.IsCreated));
            form.WaitForLog("delete port: COM22");
            Assert.False(Ui.Run(() => form.Find<Button>("btnCts").Enabled));
        }

        [Fact]
        public void LineButtonsSetTheLinesAndOfferTheNextAction()
        {
            CreatePort("COM23");
            var buttons = new[] { "btnCts", "btnDsr", "btnDcd", "btnRi" };
            var lines = new Func<AxVSPortAx, bool>[] { p => p.CTS, p => p.DSR, p => p.DCD, p => p.RING };
            var names = new[] { "CTS", "DSR", "DCD", "Ring" };
            for (var i = 0; i < 4; i++)
            {
                var line = lines[i];
                var wasOn = i < 3;
                Assert.Equal("set" + names[i] + (wasOn ? " off" : " on"), form.TextOf(buttons[i]));
                form.Press(buttons[i]);
                Assert.Equal(!wasOn, Ui.Run(() => line(Port)));
                Assert.Equal("set" + names[i] + (wasOn ? " on" : " off"), form.TextOf(buttons[i]));
            }
        }

        [Fact]
        public void SettingsReachThePortAndTheLabelShowsThemWhileOpen()
        {
            CreatePort("COM24");
            using (OpenPort(24))
            {
                form.SetText("textBoxVirtualSettings", "19200,e,7,2,x");
                form.Press("btnSettings");
                var port = Port;
                Assert.Equal(new[] { 19200, 2, 7, 2, 0x01, 0x43 },
                    Ui.Run(() => new[] { port.Baudrate, port.Parity, port.Databits, port.StopBits, port.ControlHandShake, port.FlowReplace }));
                Assert.Equal("actual port settings19200,E,7,2,X", form.TextOf("labelVirtualSettings"));
            }
            form.WaitForLog("closed");
        }

        [Fact]
        public void ResetBusIsLogged()
        {
            form.Press("btnResetBus");
            form.WaitForLog("reset bus");
        }

        [Fact]
        public void ClosingTheFormDeletesThePort()
        {
            CreatePort("COM25");
            var port = Port;
            Ui.Run(form.Close);
            Assert.False(Ui.Run(() => port.IsCreated));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 20025));
        }
    }
}
