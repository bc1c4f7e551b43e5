/*
 * Starts the program with all settings at their defaults and checks that it opens the settings
 * window by itself while showing the toolbar, log box and tray icon. The dialog handler is
 * registered before the form starts, because the window opens during startup.
 */
using System.Windows.Forms;
using SellerSign;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsWithLogToolbarAndTrayAndOpensSettingsWhenNothingIsConfigured()
        {
            bool settingsOpened = false;
            Ui.OnDialog<SettingWindow>(w => { settingsOpened = true; w.Close(); });
            using (Stand stand = new Stand())
            {
                FormMain form = stand.Start();
                Ui.WaitFor(() => settingsOpened);
                Assert.True(Ui.Field<ToolStrip>(form, "tsMain").Items.Count >= 3);
                Assert.NotNull(Ui.Field<RichTextBox>(form, "txtLogs"));
                NotifyIcon tray = Ui.Field<NotifyIcon>(form, "notifyIcon");
                Assert.True(tray.Visible);
                Assert.NotNull(tray.Icon);
            }
        }
    }
}
