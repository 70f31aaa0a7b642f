/*
 * Each test starts its own form and closes it in a finally block. The first checks the two tabs,
 * their English titles, the start message and that "en" is the saved language. The second checks
 * that a missing device address or user name is logged and stops both the create and the check
 * button.
 */
using AxVSPortLib;
using System.Windows.Forms;
using Xunit;

namespace VirtualSerialForIpBridge.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsBothTabsAndLogsProgramStarted()
        {
            var form = Ui.Start();
            try
            {
                Assert.Equal(2, Ui.Run(() => form.Find<TabControl>("tabControl").TabCount));
                Assert.Equal("IP Bridge Detector", form.TextOf("tabPageSearch"));
                Assert.Equal("Virtual Serial Port Settings", form.TextOf("tabPageSerial"));
                Assert.Contains("Program started", form.TextOf("editLog"));
                Assert.Equal("en", Ui.SavedLanguage());
            }
            finally
            {
                Ui.Run(form.Close);
            }
        }

        [Fact]
        public void AnEmptyFieldIsLoggedAndNothingIsCreated()
        {
            var form = Ui.Start();
            try
            {
                form.SetText("usernameTextBox", "admin");
                form.SetText("passwordTextBox", "secret");
                // The device box is still empty, so the press is refused and no port is made.
                form.Press("btnCreatePort");
                form.WaitForLog("IP/Username/Password");
                Assert.False(Ui.Run(() => form.Find<AxVSPortAx>("axVSPortAx1").IsCreated));

                form.SetText("selectedDeviceTextBox", "127.0.0.1:1");
                form.SetText("usernameTextBox", "");
                // The log is cleared so the check below sees only what this press logged.
                form.SetText("editLog", "");
                form.Press("testDeviceButton");
                form.WaitForLog("IP/Username/Password");
                Assert.DoesNotContain("Connecting to", form.TextOf("editLog"));
            }
            finally
            {
                Ui.Run(form.Close);
            }
        }
    }
}
