/*
 * Chooses the third language entry and checks that the texts turn German and that "de" is saved
 * for the next start. Choosing the first entry again in finally keeps later forms, such as
 * StartTests, which expects "en", from starting in German.
 */
using System.Windows.Forms;
using CSExample;
using Xunit;

namespace VirtualSerialForIpBridge.Tests
{
    public class LanguageTests
    {
        private static void Choose(Form1 form, int index)
        {
            Ui.Run(() => form.Find<ComboBox>("languageComboBox").SelectedIndex = index);
        }

        [Fact]
        public void GermanIsShownAndSavedForTheNextStart()
        {
            var form = Ui.Start();
            try
            {
                Choose(form, 2);
                Assert.Equal("IP Bridge Suche", form.TextOf("tabPageSearch"));
                Assert.Equal("Port erstellen", form.TextOf("btnCreatePort"));
                Assert.Equal("Verbindung prüfen", form.TextOf("testDeviceButton"));
                Assert.Equal("de", Ui.SavedLanguage());
            }
            finally
            {
                Choose(form, 0);
                Ui.Run(form.Close);
            }
        }
    }
}
