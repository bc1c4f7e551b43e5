/*
 * Tests the program's link to the sync database. The first test fills SettingWindow's database
 * fields and covers a wrong password, a server that accepts the connection but never answers, and
 * a working login. The other tests use Stand.Connected(true), which stores the ConfigureSync
 * settings. They push import or signing commands and compare the completion calls, given as
 * success flag, message and row count. The last test reads the database directly through
 * FormMain.CreateDbConnect and getConnectString.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SellerSign;
using SellerSign.Properties;
using Xunit;

namespace Tests
{
    public class SyncTests
    {
        static string Json(JToken token)
        {
            // Compact JSON lets a reply array be compared as a one-line string.
            return token.ToString(Formatting.None);
        }

        [Fact]
        public void ConnectsToTheSyncDatabaseAndLogsAFailure()
        {
            using (new Stand())
            using (SettingWindow window = new SettingWindow(null))
            {
                window.Show();
                ComboBox type = Ui.Field<ComboBox>(window, "sqlType");
                type.SelectedValue = "M";
                // Setting SelectedValue does not raise SelectionChangeCommitted, so the handler is
                // called to apply the type.
                Ui.Call(window, "sqlType_SelectionChangeCommitted", type, EventArgs.Empty);
                Ui.Field<TextBox>(window, "sqlServer").Text = "localhost";
                Ui.Field<TextBox>(window, "sqlUser").Text = "sellersign";
                Ui.Field<TextBox>(window, "sqlDb").Text = "accounting";
                TextBox password = Ui.Field<TextBox>(window, "sqlPwd");
                Button connect = Ui.Field<Button>(window, "connectBtn");

                password.Text = "wrong";
                Func<string> message = Ui.OnMessageBox(DialogResult.OK);
                connect.PerformClick();
                // The failure text ends with a code after "TAC=". That code appears in parentheses
                // on a Setting.CheckSql line in a local_logs error file named for the current
                // year.
                Assert.StartsWith("Kết nối thất bại. TAC=", message());
                string tac = message().Substring("Kết nối thất bại. TAC=".Length);
                string log = AppDomain.CurrentDomain.BaseDirectory + "local_logs";
                Assert.Contains(Directory.GetFiles(log, "error" + DateTime.Today.Year + "*.log"),
                    file => File.ReadAllLines(file).Any(line => line.Contains("(" + tac + ")\tSetting.CheckSql:")));
                // The fields stay editable after a failed attempt.
                Assert.True(password.Enabled);

                // an SQL Server that takes the connection and never answers: the attempt gives up in time
                TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                // The listener accepts a single client and holds it open for 25 s. The stopwatch
                // proves the attempt failed before then.
                ThreadPool.QueueUserWorkItem(_ => { TcpClient client = silent.AcceptTcpClient(); Thread.Sleep(25000); client.Close(); silent.Stop(); });
                type.SelectedValue = "S";
                Ui.Call(window, "sqlType_SelectionChangeCommitted", type, EventArgs.Empty);
                // "host,port" is how a SQL Server address carries a port.
                Ui.Field<TextBox>(window, "sqlServer").Text = "127.0.0.1," + ((IPEndPoint)silent.LocalEndpoint).Port;
                Stopwatch watch = Stopwatch.StartNew();
                message = Ui.OnMessageBox(DialogResult.OK);
                connect.PerformClick();
                Assert.StartsWith("Kết nối thất bại. TAC=", message());
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(25));
                // The type and server are switched back to "M" and localhost before the successful
                // attempt.
                type.SelectedValue = "M";
                Ui.Call(window, "sqlType_SelectionChangeCommitted", type, EventArgs.Empty);
                Ui.Field<TextBox>(window, "sqlServer").Text = "localhost";

                password.Text = "sellersign";
                message = Ui.OnMessageBox(DialogResult.OK);
                connect.PerformClick();
                Assert.Equal("Kết nối thành công", message());
                // After a success the button shows the reconnect text, the password and type
                // controls lock, and all five values are saved.
                Assert.Equal("Kết nối lại", connect.Text);
                Assert.False(password.Enabled || type.Enabled);
                Settings.Default.Reload();
                Assert.Equal("M|localhost|sellersign|sellersign|accounting", string.Join("|", Settings.Default.SqlType,
                    Settings.Default.SqlServer, Settings.Default.SqlUser, Settings.Default.SqlPwd, Settings.Default.SqlDb));
            }
        }

        [Fact]
        public void ImportsCustomersAndItemsFromTheSyncDatabase()
        {
            using (Stand stand = Stand.Connected(true))
            {
                // The status sent on connect includes the sync server and database.
                JToken status = stand.WaitForCall("hub invStatusSend")[0][0];
                Assert.Equal("localhost", (string)status["SyncServer"]);
                Assert.Equal("accounting", (string)status["SyncDb"]);

                // invImpRef takes a customer query and an item query. 7 is the total row count
                // reported, and the 4 items go in one FrmIcItem/import request.
                stand.Server.Push("invImpRef", "SELECT code, name FROM customers", "SELECT code, name, price FROM items");
                Assert.Equal("[true,\"\",7]", Json(stand.WaitForCall("hub invRefComplete")[0]));
                // Each import request carries an array of rows.
                Assert.Equal("Công ty Khách Hàng A", (string)stand.Server.CallsTo("FrmCsNameAddress/import")[0][0]["name"]);
                Assert.Equal(4, stand.Server.CallsTo("FrmIcItem/import")[0].Count());
            }
        }

        [Fact]
        public void ImportsInvoicesOrRepliesThatThereAreNone()
        {
            using (Stand stand = Stand.Connected(true))
            {
                stand.Server.Push("invImpInv", "SELECT id, customercode, amount FROM invoices");
                // The 3 invoice rows are sent in one FrmSoInvoiceTemp/import request.
                Assert.Equal("[true,\"\",3]", Json(stand.WaitForCall("hub invInvComplete")[0]));
                Assert.Equal(3, stand.Server.CallsTo("FrmSoInvoiceTemp/import")[0].Count());

                // A query with no rows still reports success, with the no-data message and a count
                // of 0.
                stand.Server.Push("invImpInv", "SELECT id FROM invoices WHERE id > 100");
                Assert.Equal("[true,\"Không có dữ liệu hóa đơn cần đồng bộ\",0]", Json(stand.WaitForCall("hub invInvComplete", 2)[1]));
            }
        }

        [Fact]
        public void RepliesThatNoSyncDatabaseIsSetUp()
        {
            using (Stand stand = Stand.Connected())
            {
                // Without sync settings, both commands answer false with the not-set-up message.
                stand.Server.Push("invImpRef", "SELECT code FROM customers", "");
                stand.Server.Push("invImpInv", "SELECT id FROM invoices");
                Assert.Equal("[false,\"Chưa cài đặt đến cơ sở dữ liệu đồng bộ\",0]", Json(stand.WaitForCall("hub invRefComplete")[0]));
                Assert.Equal("[false,\"Chưa cài đặt đến cơ sở dữ liệu đồng bộ\",0]", Json(stand.WaitForCall("hub invInvComplete")[0]));
            }
        }

        [Fact]
        public void WritesTheInvoiceNumberBackToTheSyncDatabase()
        {
            using (Stand stand = Stand.Connected(true))
            using (DbConnection db = FormMain.CreateDbConnect("M"))
            {
                // This is the same connection string the program builds from the ConfigureSync
                // values.
                db.ConnectionString = FormMain.getConnectString("M", "localhost", "sellersign", "sellersign", "accounting");
                db.Open();
                DbCommand command = db.CreateCommand();
                // Invoice 1's number, template and serial are cleared first, so any values read
                // after signing HD001 were written by the program.
                command.CommandText = "UPDATE invoices SET invoiceno = NULL, invoicetemplate = NULL, serial = NULL WHERE id = @id";
                DbParameter id = command.CreateParameter();
                id.ParameterName = "@id";
                id.Value = 1;
                command.Parameters.Add(id);
                command.ExecuteNonQuery();

                stand.Server.Push("billSigning", "HD001");
                stand.WaitForCall("FrmSoInvHeader/signBillToken");
                // CONCAT_WS joins the number, template and serial that signing stored.
                command.CommandText = "SELECT CONCAT_WS('|', invoiceno, invoicetemplate, serial) FROM invoices WHERE id = @id";
                Assert.Equal("0000001|01GTKT0/001|AA/26E", command.ExecuteScalar());
            }
        }
    }
}
