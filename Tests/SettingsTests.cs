/*
 * Drives SettingWindow without the main form. A fresh Stand supplies the server and the cleared
 * settings. Each test answers message boxes and sub-dialogs with Ui.OnDialog handlers registered
 * just before the click that opens them. It then calls Settings.Default.Reload so the assertions
 * read what was persisted, not what is held in memory.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using SellerSign;
using SellerSign.Properties;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void LogsInWithTheCaptchaAndSavesTheAccount()
        {
            using (Stand stand = new Stand())
            using (SettingWindow window = new SettingWindow(null))
            {
                window.Show();
                TextBox host = Ui.Field<TextBox>(window, "hostTextBox");
                Button login = Ui.Field<Button>(window, "loginBtn");
                host.Text = stand.Host.Substring("http://".Length);
                // Moving focus from the host box to the user box triggers the host handling that
                // loads the captcha image.
                host.Focus();
                Ui.Field<TextBox>(window, "userTextBox").Focus();
                Assert.NotNull(Ui.Field<PictureBox>(window, "imgCaptcha").BackgroundImage);
                Ui.Field<TextBox>(window, "userTextBox").Text = "admin";
                Ui.Field<TextBox>(window, "passwordTextBox").Text = "123456";
                // Login stays disabled while the security box is empty and is enabled once it has
                // text.
                Assert.False(login.Enabled);
                TextBox security = Ui.Field<TextBox>(window, "securityTextBox");
                // "0" is not the server's captcha answer, so the first login shows the wrong-code
                // message.
                security.Text = "0";
                Assert.True(login.Enabled);

                Func<string> message = Ui.OnMessageBox(DialogResult.OK);
                login.PerformClick();
                Assert.Equal("Mã bảo mật không đúng", message());

                string first = stand.Server.LastCaptcha;
                // Refreshing the captcha makes a second captcha request, and LastCaptcha then
                // holds the answer the server accepts.
                Ui.Field<Button>(window, "btnCaptcha").PerformClick();
                Assert.Equal(2, stand.Server.CallsTo("home/captcha").Count);
                security.Text = stand.Server.LastCaptcha;
                message = Ui.OnMessageBox(DialogResult.OK);
                login.PerformClick();
                Assert.Equal("Kết nối thành công", message());

                // Pwd reads back as plain text, but its serialized value differs, so it is stored
                // in another form. SecKey and the sid cookie come from the login.
                Settings.Default.Reload();
                Assert.Equal(stand.Host, Settings.Default.Host);
                Assert.Equal("admin", Settings.Default.User);
                Assert.Equal("123456", Settings.Default.Pwd);
                Assert.NotEqual("123456", Settings.Default.PropertyValues["Pwd"].SerializedValue);
                Assert.Equal("3f9a1c7e5b2d4608", Settings.Default.SecKey);
                Assert.StartsWith("sid=", Settings.Default.Cookies);
            }
        }

        [Theory]
        [InlineData("Y", "")]
        [InlineData("N", "token")]
        public void ChoosesTheCertificateAndNamesIt(string signMethod, string password)
        {
            using (new Stand())
            using (SettingWindow window = new SettingWindow(null))
            {
                window.Show();
                // The theory expects the password prompt only when the sign method is "N".
                Ui.Field<CheckBox>(window, "cbSignType").Checked = signMethod == "Y";
                // The certificate picker is matched by its title. The handler selects Stand.Token
                // in the list and accepts.
                Ui.OnDialog(f => f.Text == "Chọn chứng chỉ", f =>
                {
                    ListBox list = f.Controls.OfType<ListBox>().Single();
                    list.SelectedItem = list.Items.Cast<object>().Single(c => c.Equals(Stand.Token));
                    ((Button)f.AcceptButton).PerformClick();
                });
                bool asked = false;
                // The PromtPwd handler is disposed after the click, so it only answers a prompt
                // opened by cerBtn.
                using (Ui.OnDialog<PromtPwd>(p =>
                {
                    asked = true;
                    ((TextBox)p.Controls["pwdTextBox"]).Text = password;
                    ((Button)p.AcceptButton).PerformClick();
                }))
                    Ui.Field<Button>(window, "cerBtn").PerformClick();

                // For "Y" no prompt appears and CertPwd is saved as "". For "N" the prompt is
                // answered with "token", which is then saved.
                Assert.Equal(signMethod == "N", asked);
                Assert.Equal("Đã kết nối với chứng thư \"Cong ty TNHH Mau\"", Ui.Field<Label>(window, "CertName").Text);
                Settings.Default.Reload();
                Assert.Equal(signMethod, Settings.Default.SignMethod);
                Assert.Equal(Stand.Token.GetSerialNumberString(), Settings.Default.CertNo);
                Assert.Equal(password, Settings.Default.CertPwd);
                // For the empty password only the first condition applies. Otherwise the
                // serialized CertPwd must differ from the plain text.
                Assert.True(password == "" || password != (string)Settings.Default.PropertyValues["CertPwd"].SerializedValue);
            }
        }

        /// <summary>
        /// The per-user Run key that the autostart option writes to.
        /// </summary>
        const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void SavesEachOptionAtOnceAndWritesTheRunKey()
        {
            using (new Stand())
            using (SettingWindow window = new SettingWindow(null))
            using (Registry.CurrentUser.CreateSubKey(Run))
            {
                window.Show();
                CheckBox autoStart = Ui.Field<CheckBox>(window, "cbAutoStart");
                // Checking the box writes a "SellerSign" value holding the program assembly's
                // path, and unchecking it removes that value.
                autoStart.Checked = true;
                Assert.Equal(typeof(FormMain).Assembly.Location, Registry.CurrentUser.OpenSubKey(Run).GetValue("SellerSign"));
                autoStart.Checked = false;
                Assert.Null(Registry.CurrentUser.OpenSubKey(Run).GetValue("SellerSign"));

                Ui.Field<CheckBox>(window, "cbShowOnOpen").Checked = false;
                ComboBox algorithm = Ui.Field<ComboBox>(window, "signAlgorithm");
                algorithm.SelectedValue = "SHA1";
                // Setting SelectedValue does not raise the committed event, so the handler is
                // called directly to save the algorithm.
                Ui.Call(window, "signAlgorithm_SelectionChangeCommitted", algorithm, EventArgs.Empty);

                Settings.Default.Reload();
                Assert.False(Settings.Default.AutoStart);
                Assert.False(Settings.Default.ShowWhenOpen);
                Assert.Equal("SHA1", Settings.Default.SignAlgorithm);
                // SqlType was not touched in this test and still reads "N".
                Assert.Equal("N", Settings.Default.SqlType);
            }
        }
    }
}
