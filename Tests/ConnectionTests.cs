/*
 * Tests how FormMain connects to the server that Stand starts, and how it stays connected. Each
 * test builds a Stand, most often through Stand.Connected. It then drives the form's private
 * controls and handlers through Ui and checks three things: the calls Server recorded, the log
 * text and the tray icon colour. WaitForCall pumps the message loop until enough calls of a given
 * name have arrived, so the assertions after it see requests that the program makes
 * asynchronously.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SellerSign;
using Xunit;

namespace Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectsWithTheSavedSettingsAndTheCertificate()
        {
            using (Stand stand = Stand.Connected())
            {
                // The first argument of "hub connected" is the hub connection id. Every
                // usbTokenConnect request must carry it as connectId, which ties the REST session
                // to the hub.
                string hubId = (string)stand.WaitForCall("hub connected")[0];
                Assert.All(stand.WaitForCall("FrmSoInvHeader/usbTokenConnect"), c => Assert.Equal(hubId, (string)c["connectId"]));
                // [0][0] is the first argument of the first status push. CertName and MST come
                // from the certificate that Stand.FindToken picks.
                JToken status = stand.WaitForCall("hub invStatusSend")[0][0];
                Assert.Equal("Cong ty TNHH Mau", (string)status["CertName"]);
                Assert.Equal("0101234567", (string)status["MST"]);
                Assert.Contains("Đã kết nối với chứng thư \"Cong ty TNHH Mau\"", stand.Log);
                // Tray reads the icon pixel at (16,16), so matching Stand.Active means the icon
                // shows the active colour.
                Assert.Equal(Stand.Active, stand.Tray);
            }
        }

        [Fact]
        public void DropsTheCertificateWhenTheTaxCodesDiffer()
        {
            using (Stand stand = new Stand())
            {
                // The first seeded customer gets a tax code that differs from the certificate's
                // MST:0101234567. Configure and Start run only after this change, so the program
                // reads the changed record.
                stand.Server.Data["FrmCsNameAddress"][0]["taxcode"] = "0309999999";
                stand.Configure();
                stand.Start();

                Assert.Contains("Mã số thuế của đơn vị và chữ ký số không khớp", stand.Log);
                // The status push still happens, but it carries no certificate name.
                Assert.Null(stand.WaitForCall("hub invStatusSend")[0][0]["CertName"]);
            }
        }

        [Fact]
        public void OpensSettingsWhenTheSecretKeyIsRefused()
        {
            using (Stand stand = new Stand())
            {
                // Any key other than the default one Configure stores makes the login fail.
                stand.Configure("wrong");
                bool opened = false;
                // The handler is registered before Start because the settings window opens modally
                // during startup. With it closed, no "hub connected" call is made.
                Ui.OnDialog<SettingWindow>(w => { opened = true; w.Close(); });
                stand.Start();
                Ui.WaitFor(() => opened);
                Assert.Empty(stand.Server.CallsTo("hub connected"));
            }
        }

        [Fact]
        public void SendsTheStatusWhenTheServerAsks()
        {
            using (Stand stand = Stand.Connected())
            {
                // The pushes already sent are counted first. The test then waits for one more, so
                // an earlier push cannot satisfy the check.
                int sent = stand.WaitForCall("hub invStatusSend").Count;
                stand.Server.Push("getClientStatus");
                Assert.Equal("Cong ty TNHH Mau", (string)stand.WaitForCall("hub invStatusSend", sent + 1).Last()[0]["CertName"]);
            }
        }

        [Fact]
        public void KeepsAliveEveryTwoMinutesAndDisconnectsWhenRefused()
        {
            using (Stand stand = Stand.Connected())
            {
                FormMain form = stand.Form;
                // The timer is private. 120000 ms is two minutes.
                Timer timer = Ui.Field<Timer>(form, "dispatcherTimer");
                Assert.Equal(120000, timer.Interval);
                Assert.True(timer.Enabled);
                int sent = stand.WaitForCall("FrmSoInvHeader/usbTokenConnect").Count;
                // Calling the tick handler directly avoids a two-minute wait. One tick sends
                // exactly one more usbTokenConnect request.
                Ui.Call(form, "dispatcherTimer_Tick", timer, EventArgs.Empty);
                Assert.Equal(sent + 1, stand.Server.CallsTo("FrmSoInvHeader/usbTokenConnect").Count);

                // Once the server has ended its sessions, the next keep-alive is refused. The form
                // then sets Connection to null, logs the session message, ends the log with the
                // disconnect line, disconnects the hub and leaves the active tray colour.
                stand.Server.EndSessions();
                Ui.Call(form, "dispatcherTimer_Tick", timer, EventArgs.Empty);
                Assert.Null(form.Connection);
                Assert.Contains("Chưa đăng nhập hoặc phiên làm việc đã hết hạn", stand.Log);
                Assert.EndsWith("Đã ngắt kết nối với máy chủ\n", stand.Log);
                stand.WaitForCall("hub disconnected");
                Assert.NotEqual(Stand.Active, stand.Tray);
            }
        }

        [Fact]
        public void RefreshReconnectsOverHttpAfterAnHttpsHostWasTriedAndStopsTheOldConnection()
        {
            using (Stand stand = Stand.Connected())
            {
                // The first handler switches the host to https and runs host_LostFocus, so the
                // window processes the edited host before it closes.
                Ui.OnDialog<SettingWindow>(w =>
                {
                    Ui.Field<TextBox>(w, "hostTextBox").Text = "https://" + stand.Host.Substring("http://".Length);
                    Ui.Call(w, "host_LostFocus", null, null);
                    w.Close();
                });
                Ui.Field<ToolStripButton>(stand.Form, "setupBtn").PerformClick();
                // This second handler is disposed right after the click, so it can only answer a
                // settings window opened by ConnectButton.
                using (Ui.OnDialog<SettingWindow>(w => w.Close()))
                    Ui.Field<ToolStripButton>(stand.Form, "ConnectButton").PerformClick();

                // A second "hub connected" proves a reconnect happened. The first connection's id
                // must then appear in "hub disconnected", showing that the old connection was
                // stopped.
                string first = (string)stand.WaitForCall("hub connected", 2)[0];
                Assert.Equal(first, (string)stand.WaitForCall("hub disconnected")[0]);
            }
        }

        [Fact]
        public void ReloadsAndReconnectsWhenTheTokenIsPluggedOut()
        {
            using (Stand stand = Stand.Connected())
            {
                // The removal handler is invoked by reflection, as if the token had been
                // unplugged.
                Ui.Call(stand.Form, "USBRemovedHandler");

                Assert.Contains("USB was plugged out", stand.Log);
                // Unplugging leads to a second login and a second hub connection, and the latest
                // keep-alive carries the new hub id.
                Assert.Equal(2, stand.Server.CallsTo("home/loginWithSecKey").Count);
                string again = (string)stand.WaitForCall("hub connected", 2)[1];
                Assert.Equal(again, (string)stand.Server.CallsTo("FrmSoInvHeader/usbTokenConnect").Last()["connectId"]);
            }
        }

        [Fact]
        public void ClearsTheLog()
        {
            using (Stand stand = Stand.Connected())
            {
                Assert.NotEmpty(stand.Log);
                Ui.Field<ToolStripButton>(stand.Form, "TrashButton").PerformClick();
                Assert.Empty(stand.Log);
            }
        }

        [Fact]
        public void AsksBeforeClosingThenDisconnectsAndHidesToTheTray()
        {
            using (Stand stand = Stand.Connected())
            {
                FormMain form = stand.Form;
                // Hiding the form and then double-clicking the tray icon must bring the form back.
                form.Hide();
                Ui.Call(form, "notifyIcon_DoubleClick", null, EventArgs.Empty);
                Assert.True(form.Visible);

                // Answering No to the close prompt cancels the close, so the form stays visible.
                Func<string> asked = Ui.OnMessageBox(DialogResult.No);
                form.Close();
                Assert.Equal("Bạn có chắc muốn đóng chương trình", asked());
                Assert.True(form.Visible);

                // The tray icon is captured before the confirmed close so it can still be
                // inspected afterwards.
                NotifyIcon tray = Ui.Field<NotifyIcon>(form, "notifyIcon");
                // Answering Yes closes the program. It sends a usbTokenConnect with an empty
                // connectId, disconnects the hub and switches the tray icon away from the active
                // colour.
                asked = Ui.OnMessageBox(DialogResult.Yes);
                form.Close();
                Assert.NotNull(asked());
                Assert.Equal("", (string)stand.Server.CallsTo("FrmSoInvHeader/usbTokenConnect").Last()["connectId"]);
                stand.WaitForCall("hub disconnected");
                Assert.NotEqual(Stand.Active, tray.Icon.ToBitmap().GetPixel(16, 16));
            }
        }
    }
}
