using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AxVSPortLib;
using CSExample;
using IpBridge;
using Xunit;

namespace VirtualSerialForIpBridge.Tests
{
    /// <summary>The tests that need the device, with the device stand-in on 127.0.0.1.</summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so devicePort is already chosen and
        /// the form already started when the Device is built on that port.
        /// </summary>
        private readonly int devicePort = Ui.FreePort();
        private readonly Device device;
        private readonly Form1 form = Ui.Start();

        public DeviceTests()
        {
            // The credentials match those typed into the form below, so a check succeeds until a
            // test puts another password in the box.
            device = new Device("admin", "secret", "127.0.0.1", devicePort, 0);
            form.SetText("selectedDeviceTextBox", "127.0.0.1:" + devicePort);
            form.SetText("usernameTextBox", "admin");
            form.SetText("passwordTextBox", "secret");
        }

        public void Dispose()
        {
            // The form goes first, and closing it deletes any port it made, as
            // ClosingTheFormDeletesThePort checks; only then is the device disposed.
            Ui.Run(form.Close);
            device.Dispose();
        }

        private AxVSPortAx Port
        {
            // Looked up again on every read, through Ui.Run, as the control the form holds under
            // that name.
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
            // With a 20-second receive timeout, a lost echo ends Echo's read with an exception
            // instead of waiting for ever.
            application.ReceiveTimeout = 20000;
            form.WaitForLog("opened");
            return application;
        }

        /// <summary>
        /// Writes the text and reads the same number of bytes back into the same buffer, so "hello"
        /// goes out as 5 bytes and must come back as 5; the loop is needed because one Read may
        /// return fewer bytes than were sent.
        /// </summary>
        private static string Echo(TcpClient application, string text)
        {
            var data = Encoding.ASCII.GetBytes(text);
            application.GetStream().Write(data, 0, data.Length);
            var read = 0;
            while (read < data.Length) read += application.GetStream().Read(data, read, data.Length - read);
            return Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// A press while a check still runs only logs "already connecting", so the log is cleared
        /// and the button pressed again until a press starts a new check, which is then running
        /// when this returns.
        /// </summary>
        private void CheckWhenTheLastCheckHasEnded()
        {
            Ui.WaitFor(() =>
            {
                form.SetText("editLog", "");
                form.Press("testDeviceButton");
                return !form.TextOf("editLog").Contains("already connecting");
            }, "the last check to end");
        }

        /// <summary>A self-signed certificate for 127.0.0.1 that no store trusts (PKCS#12, no password).</summary>
        private const string UntrustedCertificate =
            "MIIJSQIBAzCCCQ8GCSqGSIb3DQEHAaCCCQAEggj8MIII+DCCA68GCSqGSIb3DQEHBqCCA6AwggOcAgEAMIIDlQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQIGiwDyITh+3MCAggAgIIDaEpZ+p6EYN8t9eLhiu8EPJxmKil5sn3yVAYkv97W0TYJ1aobOMVt4jzyy38U2ULqmCt2moM0zVvdD30wY+p5FiLHMKh0F10rITYZwej++vRRyvB8VFC+OtCLr+2N7IIztaN8I/miVnk+wXPnOp64f2pvyqWDD3ZdwGiqoeoqPvsSEs4oH4DI0Sjde6hqQ41UBdQLkQCH6uSNB3O2Jt37eoAe1pubtVNzW2S2OrrSc4SXpKgYUkhvzQ4OgzUrf87v8YpG2/3trTK+kO41Ypx7Tfn8aev9WUgDnibVTl15Tg0sGh8XWyr9ENhEG1bbG/JxogopHmtkIT7jnxDBnTuruB6D7wFWtIjDvOVifLwK46xir5PXAWQTjDedKDIJUBkWKW1cZEMWFvYm5kEDa2ftfrEdClaWJ2zcJOvhcWv4CYYs3TK+9EK3Ul7p22IlqamphIv4XfLTs6F9l03FGxS2WUjLkkDYg+1A1efTNscPmcM3g/XuNPd9+IHRacB027WQs1sNTUEse5N/TyIEIt3e0shBLzqT3jMk6j/9hqHYCqJKa1nokztiKZqQOTEZJhlpL77gVD/nS5v0weZtrxcyMPUtTOHx1HSSxj7csYeY1CTUhfaIyNKW2AFkHCNFFYbjWM17jg82l/O1UUOOpbLUaaHMeW4k7rf0IVuYU9S5YG3+6kB65eCJoezWPMN57mE2HeZ6GF4i5BOzq9XyJkuc/Zr/0peV7Pr7ZDmGxM5S2u4vBERdJorNvOnuuDRwVXGYj4B0mX6RcDVZgZf//BG7IOvG8OVa4GsjM0LGegRciAD3KsxmA6fZXXyG6FxjBUewLJdhb0ctICHVPv2rsZ3nMSvjd1ssVxssvQ+nt8qV7NJsP0AXIXgVgXMRG+HlG/FzWhz+23dtmXqO776/jDwH4K+qpn2Xm76XM4I2TiQARJ8km5OAWZydGlR0nD6HgtqoLcVnEeUn+ostBiKR2WT1/LgPuojYGoP6UY0o6O/no7OLjLiU7+0q2vskPtDD2v+yxyGHrsKFFLhQo68wv/pT7Qr4LYvFhzhix7BCJ3BScRVSTK0WASLZ1Utc4vDC5skHR/gkd13KnmRlkQD7vOTs2Pe9PuRZGjkGbRqad8JhSD1brA32/UnyNOSdAmw/HHX07dHRLx6mIGeiMIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUqMIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECKh1wRpJCokoAgIIAASCBMjdm5D2mDvTw9hTjoDehA4bMJQZZJ24I6Jd85ic5cBVPceF+FDSxIXwltVqooRsavMOxVyIB+IsaQeLE3J0LzOOD8oPekzJWFU4aTL/zXgMxJChobOMxFs+2jgES0/nFLjuVUCuODpbHiHR7kHWw78sW1OVyhsl0RALf1b1G3Ae373wLbzcj/2F1lhAXD7Iqy6SmTcQtrAClx4lknwVax/MOeyafVtHbdnG7i47QKqajvBhS5O0ctbmjwZFeXLXqMPTn1fWgOLs0aT1PJMCwv3M37p6pDxEK18d7uNxe9Xga5zG60ZNT6g/eVIVvUITvxa0P6qk0JFhJzd5tYIBgoMqKSyXhYSwZAb2YSIEoVYRUymOHMbjxCO46OLiFuf9ZR2sKYhhLbKxSbYrB/o4/KaevjTRMFrsiUX1YKDqJMtDHibS6jRrupwbYKFIzIgJFZyYFXbgjphBkn9q+Ofe+UjOvm1M5Sa9M8N2OUZlHIMUQ7KH2QnBrYtnRv/SJ9XAieT+2bmzsx+jgMXCe+ex7KwQnyWRif1pVT0Rh+88vD6S0utz2AG51O78gu0hJlu5QfYJTUzQMoQOtq8HYhmQ64nz5RKRoabIUeYQFuupr8lSupBhT1xsrYGj97kodVnk040Ru4N5k6sqqXw7U3D2OjENtOeyEjER9SXRhIZG/Hbped8//8A8E1+EgHngub4xNDb/ruvlgBBOeUM9sblfxBUfBOZ9wR9KgE4oGSac8uelMh9V/hj7bvH5UBpscme+cUAAYZJW1pjxIr5mlC4dc/y5NhpO4dNFyCMWeQIE6iGzDwQVMToStUOhXrS5K4RMBIlYV6HsBwUNMHp9BXFKSOnIv6JSu/aSkdn+gx3D6DkqLErh0WFbmObV17/F5TeroILX4vfjvG8lqtPQgQ3QJL0dG4S2w1wuI9OI6/3+xhMwSkIWSZczY0u3ROwrJ3gNSGhZWPuvYwAYYjpRgv6/x9WIeq7/xC9xKScX5woawXfkbOT5FrHAxQiG4RRJAuF2vygsLGe59OREOF4cOhjBVo1QlR2RrQesSHd7cp8h4k26SA2klDZ+5g8Ej2leAnqru/MFreUFnldglbPTL125XtmYCCcO8gY5+Fsf7Mq3OtBXZ/+IgsrY1a1jvMT0Jzuf4bcb9KK6uXoJwFQvcxfYve93xnRkq87VWRV3GJCNuD1qoGsgAkNJXkXVP0djpl3Noqpd7kEfzrJnxT0csVNbJoI6uw4QCqWP6oXOcveKRoiqTuX4HV5fbIkOBe1T/OWPg3NvGmp+T7jUFjFm/82X/boqJt4I/SK1iM6lgma/Y00mVR0rxoUlTALY0R1n0Ay1ZVrDqFEF8Oc331Cx1xOD2VgozUnhCYlADXAdHXaXtRsoHsvxYNNuXCBI4I8LVNzVmYK84Ib80QtlQvou207HrIr8bkTkuWCk55vcDSmXfxHBWv4YSUp2HqaEo3uwJG90Heq5PekLQNQ82iyKnKb7foKEqaOSe3Q3nDJTXubxKf/91Gwu8QHC413Ve6SSnG7OG5/CrSKE+igotBZt1OsIgpHDPX3wSvgw/vTDBmUC7P481pEWFXnurWaXyEad2n6yaxHatRbePtsFC162CiokP/fm+rxzX6Xkt5cxJTAjBgkqhkiG9w0BCRUxFgQUFIBLuS1xQRc1ajEC1b/1t3tjtSYwMTAhMAkGBSsOAwIaBQAEFB4jheOZpYsGJtqQk2lpreszZxaQBAh9F/onjhsLkwICCAA=";

        /// <summary>Answers one login over HTTPS, with a certificate that no store trusts, as a device would.</summary>
        private static int UntrustedHttpsDevice()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint
            // once the listener has started.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    // Only one connection is accepted and the listener is stopped afterwards, so a
                    // second attempt is refused.
                    using (var client = listener.AcceptTcpClient())
                    using (var tls = new SslStream(client.GetStream()))
                    {
                        // If the client rejects the certificate, the handshake throws and the
                        // catch below ends the thread without an answer.
                        tls.AuthenticateAsServer(new X509Certificate2(Convert.FromBase64String(UntrustedCertificate)));
                        var reader = new StreamReader(tls, Encoding.ASCII);
                        var length = 0;
                        // Header lines are read up to the blank line; Substring(15) drops
                        // "Content-Length:" and int.Parse accepts the leading space, so
                        // "Content-Length: 42" gives 42.
                        for (var line = reader.ReadLine(); line != ""; line = reader.ReadLine())
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15));
                        // The body is read and discarded so that the answer comes only after the
                        // whole request.
                        reader.ReadBlock(new char[length], 0, length);
                        // A successful login with a session: if the program accepted the
                        // certificate, this would set Form1.SessionId, which the test expects to
                        // stay null.
                        var body = "{\"errorMessage\":\"\",\"session\":\"untrusted\"}";
                        // body.Length equals its byte count because the text is ASCII.
                        var answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                        tls.Write(answer, 0, answer.Length);
                    }
                }
                catch (Exception)
                {
                    // the program refused the certificate
                }
                listener.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void CheckTheConnectionLogsTheResult()
        {
            form.SetText("passwordTextBox", "wrong");
            // Both presses run in one Ui.Run call, so the second comes before the first check can
            // end and must be refused with "already connecting".
            Ui.Run(() =>
            {
                form.Press("testDeviceButton");
                form.Press("testDeviceButton");
            });
            form.WaitForLog("Connected!!Wrong username or password");
            Assert.Contains("already connecting", form.TextOf("editLog"));
            Assert.Null(Form1.SessionId);

            form.SetText("passwordTextBox", "secret");
            // The wait also makes sure the wrong-password check has ended, so this press runs a
            // new check with the right password.
            CheckWhenTheLastCheckHasEnded();
            form.WaitForLog("Connected!!OK");
            Assert.NotNull(Form1.SessionId);

            // Cleared by hand, because the session from the check above would otherwise still be
            // set when the HTTPS result is checked.
            Form1.SessionId = null;
            form.SetText("selectedDeviceTextBox", "127.0.0.1:" + UntrustedHttpsDevice());
            // With HTTPS ticked the program talks TLS to the one-shot listener above, whose
            // certificate no store trusts; the expected result is an error and no session.
            Ui.Run(() => form.Find<CheckBox>("isHttpsCheckBox").Checked = true);
            CheckWhenTheLastCheckHasEnded();
            form.WaitForLog("Connected!!ERROR");
            Assert.Null(Form1.SessionId);
        }

        [Fact]
        public void BytesGoThroughTheDeviceBothWaysThenTheButtonDeletesThePort()
        {
            // Deleted and created again at once, while the first read from the device still waits.
            CreatePort("COM21");
            form.Press("btnCreatePort");
            CreatePort("COM21");
            // Once the port exists the line buttons are enabled, and the create button offers the
            // opposite action.
            Assert.True(Ui.Run(() => form.Find<Button>("btnCts").Enabled));
            Assert.Equal("delete port", form.TextOf("btnCreatePort"));

            using (var application = OpenPort(21))
            {
                form.WaitForLog("Application127.0.0.1:");
                Assert.Equal("hello", Echo(application, "hello"));
                Assert.Equal("world", Echo(application, "world"));
                // Two echoes of five bytes make 10 in each counter; only Sent is waited for, and
                // the test relies on Recv already showing 10 by then.
                Ui.WaitFor(() => form.TextOf("textSent") == "10", "Sent counter");
                Assert.Equal("10", form.TextOf("textRecv"));
            }
            form.WaitForLog("closed");

            form.Press("btnCreatePort");
            Assert.False(Ui.Run(() => Port.IsCreated));
            Assert.Equal("create port", form.TextOf("btnCreatePort"));
            // Deleting stopped the listener on 20000 + 21, so the connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 20021));
        }

        [Fact]
        public void WithoutASessionThePortIsRemovedAgain()
        {
            // The device refuses this password, so no session comes and the form removes the port
            // it made, logging the deletion.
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
            // CTS, DSR and DCD start on and Ring starts off, so wasOn holds for the first three.
            // For CTS the button first reads "setCTS off", the press clears CTS, and the button
            // then offers "setCTS on".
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
            // The port is held open because the label shows the settings only while an application
            // has the port.
            using (OpenPort(24))
            {
                form.SetText("textBoxVirtualSettings", "19200,e,7,2,x");
                form.Press("btnSettings");
                var port = Port;
                Func<int[]> settings = () => Ui.Run(() => new[] { port.Baudrate, port.Parity, port.Databits, port.StopBits, port.ControlHandShake, port.FlowReplace });
                // "19200,e,7,2,x" must give baud rate 19200, parity 2, 7 data bits, 2 stop bits,
                // handshake 0x01 and flow value 0x43, and the label repeats the text with its
                // letters in upper case.
                Assert.Equal(new[] { 19200, 2, 7, 2, 0x01, 0x43 }, settings());
                Assert.Equal("actual port settings19200,E,7,2,X", form.TextOf("labelVirtualSettings"));

                // Text of another form is not applied, not even in part.
                form.SetText("textBoxVirtualSettings", "9600,N");
                form.Press("btnSettings");
                Assert.Equal(new[] { 19200, 2, 7, 2, 0x01, 0x43 }, settings());
            }
            form.WaitForLog("closed");
        }

        [Fact]
        public void ResetBusIsLogged()
        {
            // No port is made first; the press alone must be logged.
            form.Press("btnResetBus");
            form.WaitForLog("reset bus");
        }

        [Fact]
        public void ClosingTheFormDeletesThePort()
        {
            CreatePort("COM25");
            // The control is captured before the form closes, so its IsCreated can still be read
            // afterwards.
            var port = Port;
            Ui.Run(form.Close);
            Assert.False(Ui.Run(() => port.IsCreated));
            // Deleting stopped the listener on 20025, so nothing accepts the connection.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 20025));
        }
    }
}
