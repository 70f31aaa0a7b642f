/*
 * Each test starts a form, presses the search button, answers as one or more devices over UDP,
 * then reads the list box. The answers are sent in order and only the last is waited for, so the
 * earlier ones are taken to be listed by then. A repeated answer and one like "PIN#" stay out of
 * the list. Picking an entry copies its address into the device box.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace VirtualSerialForIpBridge.Tests
{
    /// <summary>
    /// In the loopback-only namespace of the test run no probe leaves; the test answers as a
    /// device by sending to 127.0.0.1:2000.
    /// </summary>
    public class SearchTests : IDisposable
    {
        private const string DeviceA = "IP Bridge A IP: 10.1.1.1, serial";
        private const string DeviceB = "IP Bridge B IP: 127.0.0.1:8080, serial";
        private readonly CSExample.Form1 form = Ui.Start();

        public void Dispose()
        {
            // Nothing on the window shows the end of a search: the listener is let go then.
            var listener = typeof(CSExample.Form1).GetField("udpServer", BindingFlags.NonPublic | BindingFlags.Instance);
            Ui.WaitFor(() => Ui.Run(() => listener.GetValue(form)) == null, "the search to end");
            Ui.Run(form.Close);
        }

        private string[] SearchAndAnswer(params string[] answers)
        {
            form.Press("searchButton");
            using (var device = new UdpClient())
            {
                foreach (var answer in answers)
                {
                    var data = Encoding.ASCII.GetBytes(answer);
                    device.Send(data, data.Length, "127.0.0.1", 2000);
                }
            }
            var last = answers.Last();
            Func<string[]> listed = () => Ui.Run(() => form.Find<ListBox>("searchListBox").Items.Cast<string>().ToArray());
            Ui.WaitFor(() => listed().Contains(last), "the answers in the list");
            return listed();
        }

        [Fact]
        public void EachAnswerIsListedOnceAndASecondClickIsLogged()
        {
            var listed = SearchAndAnswer(DeviceA, DeviceA, "PIN#", DeviceB);
            // Four answers give two entries, because the second DeviceA and "PIN#" are left out.
            Assert.Equal(new[] { DeviceA, DeviceB }, listed);
            Assert.Contains("Searching the device", form.TextOf("editLog"));

            // The search is still running, so this second press must be refused.
            form.Press("searchButton");
            form.WaitForLog("already searching");
        }

        [Fact]
        public void PickingAnAnswerPutsItsAddressInTheDeviceBox()
        {
            SearchAndAnswer(DeviceA, DeviceB);
            Ui.Run(() => form.Find<ListBox>("searchListBox").SelectedItem = DeviceB);
            Assert.Equal("127.0.0.1:8080", form.TextOf("selectedDeviceTextBox"));
            Ui.Run(() => form.Find<ListBox>("searchListBox").SelectedItem = DeviceA);
            Assert.Equal("10.1.1.1", form.TextOf("selectedDeviceTextBox"));
        }
    }
}
