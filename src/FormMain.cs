/*
 * Runs a Windows Forms tray client that keeps a SignalR hub connection to the invoice server. When
 * the server asks, it signs invoice PDF and XML files with a certificate from the current user's
 * store and posts them back through XLApi.MainController. LoadSetting drives start-up and each
 * reconnect: it logs in, finds the certificate by serial number, matches its tax code to the
 * company record, tests an optional sync database, then calls Connect. The hub callbacks share the
 * cert, conn, invtemplate and xSign/ySign fields and answer through HubProxy. A timer and USB plug
 * events re-announce or reload the setup, and CloseConnection clears the shared state.
 */
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using XLApi;

namespace SellerSign
{
    public partial class FormMain : Form
    {
        public string UserName { get; set; }
        /// <summary>
        /// Proxy that Connect creates. The server callbacks are registered on it, and every Invoke
        /// back to the server goes through it, so it is replaced on each Connect.
        /// </summary>
        public IHubProxy HubProxy { get; set; }
        /// <summary>
        /// Current hub connection. Connect replaces it and CloseConnection sets it to null, so
        /// StatusSend and the timer tick check it for null before use.
        /// </summary>
        public HubConnection Connection { get; set; }

        /// <summary>
        /// Lower-left corner, in PDF units, of the 300 by 70 signature box that SignPdfFileIText
        /// places on the last page. SignBill and PaperBill overwrite xSign/ySign with the print
        /// template's xaxis/yaxis when those parse to a positive number.
        /// </summary>
        private float xSign = 430;
        private float ySign = 60;

        /// <summary>
        /// Code of the print template whose coordinates are loaded in xSign/ySign. Comparing
        /// against it skips the FrmCsPrint lookup when consecutive invoices share a template.
        /// LoadSetting clears it, so the next signing reloads the coordinates.
        /// </summary>
        private String invtemplate = string.Empty;
        /// <summary>
        /// Index into hashAlgorithmNames, used for the token test and for every signature.
        /// LoadSetting sets it from the SignAlgorithm setting. When no name matches, it keeps its
        /// current value, which starts as 2 (SHA256).
        /// </summary>
        private int _hashAlgorithmIndex = 2;
        /// <summary>
        /// Provider factory chosen by CreateDbConnect. ImpRef and ImpInv create their data adapters
        /// from it, so it has to belong to the same provider as conn.
        /// </summary>
        private static DbProviderFactory _factory;

        /// <summary>
        /// Hash names are passed as strings to RSACryptoServiceProvider.SignData/VerifyData and to
        /// iTextSharp's X509Certificate2Signature. The SignAlgorithm setting has to equal one of
        /// them exactly, case included, to be picked.
        /// </summary>
        private string[] hashAlgorithmNames = new string[] { "MD5", "SHA1", "SHA256", "SHA512" };
        private string[] hashAlgorithmOids = new string[] { "1.3.14.3.2.3", "1.2.840.113549.1.1.5", "2.16.840.1.101.3.4.2.1", "2.16.840.1.101.3.4.2.3" };
        private string[] xmlAlgorithms = new string[] { "http://www.w3.org/2001/04/xmldsig-more#md5", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha1", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512" };

        /// <summary>
        /// Base address of the hub, built from the protocol and the host part that LoadSetting cuts
        /// out of the Host setting.
        /// </summary>
        public string ServerURI
        { 
            get
            {
                return MainController.Protocol + MainController.SERVER;
            }
        }

        /// <summary>
        /// Set to true only once the certificate has passed TestCert, in ConnectUSBToken or
        /// USBAddedHandler. StatusSend reports the certificate only while it is set, and
        /// LoadSetting and CloseConnection reset it.
        /// </summary>
        bool hasConfig = false;  
        /// <summary>
        /// Signing certificate shared by every signing path. LoadSetting looks it up, failed checks
        /// and CloseConnection set it to null, and the manual XML signing button replaces it with
        /// the user's choice.
        /// </summary>
        private X509Certificate2 cert = null;

        /// <summary>
        /// Optional connection to the local sync database. It is null when the test in CheckSql
        /// fails, which makes ImpRef/ImpInv answer with an error and SignBill skip the write-back.
        /// It is kept closed between uses.
        /// </summary>
        private DbConnection conn = null;

        /// <summary>
        /// Set when setup is needed before the form is visible. FormMain_Load then opens the
        /// settings dialog, because setupBtn_Click does nothing while the form is hidden.
        /// </summary>
        bool forceSetup = false;

        /// <summary>
        /// Holds the last started WMI USB watcher. AddRemoveUSBHandler and AddInsertUSBHandler each
        /// assign it, so after the constructor it refers to the insertion watcher.
        /// </summary>
        private ManagementEventWatcher watcher = null;

        /// <summary>
        /// While false, closing the form asks for confirmation first.
        /// </summary>
        bool forceClose = false;

        /// <summary>
        /// Moves the form to the bottom-right corner of the screen whose working area reaches
        /// furthest right.
        /// </summary>
        private void PlaceLowerRight()
        {
            //Determine "rightmost" screen
            Screen rightmost = Screen.AllScreens[0];
            foreach (Screen screen in Screen.AllScreens)
            {
                // The comparison is strict, so on equal right edges the earlier screen in
                // AllScreens wins.
                if (screen.WorkingArea.Right > rightmost.WorkingArea.Right)
                    rightmost = screen;
            }

            // The working area excludes taskbars, so subtracting the form's size puts its
            // lower-right corner on the usable corner of that screen.
            this.Left = rightmost.WorkingArea.Right - this.Width;
            this.Top = rightmost.WorkingArea.Bottom - this.Height;
        }

        public FormMain()
        {
            InitializeComponent();

            // Heartbeat period of 120000 ms, which is two minutes, for dispatcherTimer_Tick. The
            // timer is started only after a successful Connect.
            dispatcherTimer.Interval = 120000;
            // Runs before the form is shown, so a need for setup is recorded in forceSetup instead
            // of opening the dialog here.
            LoadSetting();
            if (!Properties.Settings.Default.ShowWhenOpen) this.Visible = false;

            // USB hub removal and insertion are watched so the token can be checked again when it
            // is unplugged or plugged back in.
            AddRemoveUSBHandler();
            AddInsertUSBHandler();
        }

        /// <summary>
        /// Rebuilds the client state from the saved settings at start-up, from the connect button,
        /// after setting changes and on USB events. The steps run in order: cookies and hash
        /// choice, host parsing, login with the security key, certificate lookup and checks,
        /// CheckSql, Connect, then StatusSend. A missing host or key, or a failed login, requests
        /// setup instead.
        /// </summary>
        void LoadSetting()
        {
            // Cleared first, so it becomes true again only if this run reaches ConnectUSBToken
            // with a working certificate.
            hasConfig = false;
            // 1. SETUP: host, u, p
            XLApi.MainController.COOKIES = Properties.Settings.Default.Cookies;

            // Forgets the cached template so the next signing fetches xSign/ySign again.
            invtemplate = string.Empty;
            string host = Properties.Settings.Default.Host.ToLower();
            // Linear match of the setting against hashAlgorithmNames; for example, SHA512 gives
            // index 3.
            for (int i = 0; i < hashAlgorithmNames.Length; i++)
            {
                if (hashAlgorithmNames[i] == Properties.Settings.Default.SignAlgorithm)
                {
                    _hashAlgorithmIndex = i;
                    break;
                }
            }
            if (!String.IsNullOrEmpty(host))
            {
                if (host.IndexOf("https") != -1) XLApi.MainController.IsSec = true;
                else XLApi.MainController.IsSec = false;

                if (XLApi.MainController.IsSec) XLApi.MainController.SERVER = host.Substring(8);
                else XLApi.MainController.SERVER = host.Substring(7);

                // Without a saved security key, no login is attempted and setup is requested
                // instead.
                if (!String.IsNullOrEmpty(Properties.Settings.Default.SecKey))
                {
                    // 2. SETUP: login
                    XLApi.MainController.LoginWithSecKey(Properties.Settings.Default.User, Properties.Settings.Default.Pwd, Properties.Settings.Default.SecKey);
                    // A null USER after login means it failed. The status is still pushed, and
                    // neither the certificate lookup nor Connect runs.
                    if (XLApi.MainController.USER == null)
                    {
                        if (!this.Visible) forceSetup = true;
                        else setupBtn_Click(null, null);
                        StatusSend();
                        return;
                    }

                    if (XLApi.MainController.USER != null)
                    {
                        // 4. Kiểm tra usb token
                        // SETUP: certificate SN, usb token cert
                        if (!String.IsNullOrEmpty(Properties.Settings.Default.CertNo))
                        {
                            // Looks the certificate up in the current user's personal store by the
                            // saved serial number, and exactly one match is required. With zero or
                            // several matches, the store is closed and cert keeps whatever it held
                            // before.
                            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                            store.Open(OpenFlags.OpenExistingOnly);
                            X509Certificate2Collection stcollection = store.Certificates;
                            X509Certificate2Collection collection = stcollection.Find(X509FindType.FindBySerialNumber, Properties.Settings.Default.CertNo, false);
                            if (collection.Count == 1)
                            {
                                cert = collection[0];
                                store.Close();
                                // Validity dates are read as strings here and parsed below with
                                // the current culture. If either fails to parse, the date check is
                                // skipped and the token is connected anyway.
                                string effStr = cert.GetEffectiveDateString();
                                string expStr = cert.GetExpirationDateString();
                                // lấy thông tin đơn vị
                                JObject partialParam = new JObject();
                                // Asks for a single company record of type O. Its taxcode has to
                                // equal the tax code that GetMST reads from the certificate
                                // subject.
                                partialParam["limit"] = 1;
                                partialParam["type"] = "O";//cột loại công ty phải bằng O - Công ty mẹ
                                ActionResult reInv = XLApi.MainController.PostRequest("FrmCsNameAddress", "get", partialParam);
                                if (reInv != null && reInv.success)
                                {
                                    if (reInv.data != null && reInv.data.HasValues)
                                    {
                                        JArray dIntAdd = reInv.data as JArray;
                                        string mst = GetMST(cert);
                                        // Only the first returned record is compared. A mismatch
                                        // drops the certificate, but CheckSql and Connect below
                                        // still run, so the client connects without the ability to
                                        // sign.
                                        if (Convert.ToString(dIntAdd[0]["taxcode"]) == mst)
                                        {
                                            DateTime eff, exp;
                                            if (DateTime.TryParse(effStr, out eff) && DateTime.TryParse(expStr, out exp))
                                            {
                                                // Outside the validity window, the user is asked to
                                                // confirm. OK connects anyway and Cancel drops the
                                                // certificate. The message box blocks even when the
                                                // form is hidden.
                                                if (DateTime.Today < eff || DateTime.Today > exp)
                                                {
                                                    if (MessageBox.Show("Chữ ký số nằm ngoài thời gian hiện lực, bạn có chắc muốn kết nối?", "Xác nhận", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                                    {
                                                        ConnectUSBToken();
                                                    }
                                                    else cert = null;
                                                }
                                                else
                                                {
                                                    ConnectUSBToken();
                                                }
                                            }
                                            else
                                            {
                                                ConnectUSBToken();
                                            }
                                        }
                                        else
                                        {
                                            ShowMsg("Mã số thuế của đơn vị và chữ ký số không khớp", Color.Red);
                                            cert = null;
                                        }
                                    }
                                    else
                                    {
                                        ShowMsg("Thông tin đơn vị sai, vui lòng kiểm tra trước khi kết nối", Color.Red);
                                        cert = null;
                                    }
                                }
                                else
                                {
                                    ShowMsg(reInv.message, Color.Red);
                                    cert = null;
                                }                                
                            }
                            else store.Close();
                        }
                        else
                        {
                            // No serial number is configured, so there is no certificate to use.
                            ShowMsg("Chưa kết nối đến chứng thư số", Color.Red);
                            cert = null;
                        }

                        // The sync database and hub connection are set up whenever login
                        // succeeded, whether or not a certificate was accepted.
                        CheckSql();
                        Connect();
                    }
                }
                else
                {
                    if (!this.Visible) forceSetup = true;
                    else setupBtn_Click(null, null);
                }
            }
            else
            {
                if (!this.Visible) forceSetup = true;
                else setupBtn_Click(null, null);
            }
            // This final push covers the paths that requested setup. StatusSend sends only when a
            // hub connection is up.
            StatusSend();
        }

        private void Connect()
        {
            // The old connection's Closed handler is detached before Stop. Otherwise
            // Connection_Closed would run CloseConnection, which nulls cert, conn and Connection
            // during the reconnect.
            if (Connection != null)
            {
                Connection.Closed -= Connection_Closed;
                Connection.Stop();
            }
            Connection = new HubConnection(ServerURI);
            // Gives the hub connection the same cookie container that the API login uses.
            Connection.CookieContainer = XLApi.MainController.cookieJar;
            Connection.StateChanged += Connection_StateChanged;
            Connection.Closed += Connection_Closed;
            HubProxy = Connection.CreateHubProxy("DorrabexRealtimeHub");
            // Each server call name maps to one handler, all registered before Start. The handlers
            // may run off the UI thread, which is why ShowMsg and ConnectButtonEnable marshal
            // themselves.
            HubProxy.On<string>("billSigning", (invoiceid) => SignBill(invoiceid));
            HubProxy.On<string>("billCanceling", (invoiceid) => CancelBill(invoiceid));
            HubProxy.On("getClientStatus", () => StatusSend());
            HubProxy.On<string, string>("invImpRef", (sqlNad, sqlItem) => ImpRef(sqlNad, sqlItem));
            HubProxy.On<string>("invImpInv", (sql) => ImpInv(sql));
            // Takes five string arguments: invoice id, serial, template, number and status.
            // SigningComplete uses only the id and status.
            HubProxy.On<string, string, string, string, string>("billSigningComplete", (id, serial, tmp, no, status) => SigningComplete(id, serial, tmp, no, status));
            HubProxy.On<string>("billPapering", (invoiceid) => PaperBill(invoiceid));

            try
            {
                // Blocks the UI thread until the connection starts or fails. On failure the method
                // returns before the heartbeat is started.
                Connection.Start().Wait();
            }
            catch (Exception ex)
            {
                // Timestamp id in yyMMdd-HHmmssfff form, written to the local error log together
                // with the exception.
                string processID = DateTime.Now.ToString("yyMMdd-HHmmssfff");
                ShowMsg("Unable to connect to server: Start server before connecting clients.", Color.Red);
                AddLog("error", MainController.USER.operatorid, "Connect", ex.Message + " Stack: " + ex.StackTrace.Replace(Environment.NewLine, " "), processID);
                return;
            }

            ShowMsg("Đã kết nối đến " + ServerURI, Color.Black);
            // Tells the server which hub connection id belongs to this token client.
            // dispatcherTimer_Tick repeats this post, and CloseConnection sends an empty id.
            JObject partialParam = new JObject();
            partialParam["connectId"] = Connection.ConnectionId;
            XLApi.MainController.PostRequest("FrmSoInvHeader", "usbTokenConnect", partialParam);

            SetNotifyIcon(Properties.Resources.active);
            ShowMsg("Đã kết nối với máy chủ " + ServerURI, Color.Black);
            dispatcherTimer.Start();
            ConnectButtonEnable(true);
        }

        private void SetNotifyIcon(Icon active)
        {
            notifyIcon.Icon = active;
        }

        /// <summary>
        /// Runs up to two server-supplied SELECT statements on the sync database, one for the
        /// FrmCsNameAddress import and one for the FrmIcItem import, and uploads each result as
        /// JSON rows. An empty statement is skipped, and if both are empty, success is reported
        /// with a count of 0. invRefComplete carries the success flag, the message and the total
        /// row count.
        /// </summary>
        void ImpRef(string sqlNad, string sqlItem)
        {
            // Without a working sync connection (see CheckSql), the server gets a failure with
            // count 0.
            if (conn == null)
            {
                ShowMsg("Chưa cài đặt đến cơ sở dữ liệu đồng bộ", Color.Red);
                HubProxy.Invoke("invRefComplete", new object[] { false, "Chưa cài đặt đến cơ sở dữ liệu đồng bộ", 0 });
            }
            else
            {
                // The adapter comes from the static factory, so it matches the provider of conn.
                // Fill opens and closes the closed connection by itself.
                DbDataAdapter adapter = _factory.CreateDataAdapter();
                DbCommand cmd = conn.CreateCommand();
                int totalResult = 0;
                try
                {
                    if (!string.IsNullOrEmpty(sqlNad))
                    {
                        cmd.CommandText = sqlNad;
                        adapter.SelectCommand = cmd;
                        DataTable dataTable = new DataTable();
                        adapter.Fill(dataTable);
                        // Newtonsoft turns the DataTable into an array of objects keyed by column
                        // name, one per row.
                        JArray jArray = JArray.FromObject(dataTable);
                        var reInv = XLApi.MainController.PostRequest("FrmCsNameAddress", "import", jArray);
                        if (reInv.success)
                        {
                            // Counts only rows the server accepted; for example, 12 address rows
                            // and 30 item rows report 42.
                            totalResult += dataTable.Rows.Count;
                        }
                        else
                        {
                            // The first refused import ends the method, so the item import is not
                            // attempted. The count sent is 0 even if address rows were already
                            // imported.
                            HubProxy.Invoke("invRefComplete", new object[] { reInv.success, reInv.message, 0 });
                            ShowMsg(reInv.message, Color.Red);
                            return;
                        }
                    }

                    if (!string.IsNullOrEmpty(sqlItem))
                    {
                        cmd.CommandText = sqlItem;
                        adapter.SelectCommand = cmd;
                        DataTable dataTable = new DataTable();
                        adapter.Fill(dataTable);
                        JArray jArray = JArray.FromObject(dataTable);
                        var reInv = XLApi.MainController.PostRequest("FrmIcItem", "import", jArray);
                        if (reInv.success)
                        {
                            totalResult += dataTable.Rows.Count;
                        }
                        else
                        {
                            HubProxy.Invoke("invRefComplete", new object[] { reInv.success, reInv.message, 0 });
                            ShowMsg(reInv.message, Color.Red);
                            return;
                        }
                    }

                    HubProxy.Invoke("invRefComplete", new object[] { true, string.Empty, totalResult });
                    ShowMsg(string.Format("Đồng bộ thành công {0} tham chiếu", totalResult), Color.Black);
                }
                catch (Exception ex)
                {
                    // Query and upload exceptions are reported back in the same way as server
                    // refusals.
                    HubProxy.Invoke("invRefComplete", new object[] { false, ex.Message, 0 });
                    ShowMsg(ex.Message, Color.Red);
                }
                finally
                {
                    // Also runs on the early returns, so the adapter and command are released on
                    // every path.
                    adapter.Dispose();
                    cmd.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs one server-supplied SELECT on the sync database and uploads the rows to the
        /// FrmSoInvoiceTemp import, answering invInvComplete with the success flag, message and row
        /// count. An empty result is reported as success with count 0, without calling the import.
        /// </summary>
        void ImpInv(string sql)
        {
            if (conn == null)
            {
                ShowMsg("Chưa cài đặt đến cơ sở dữ liệu đồng bộ", Color.Red);
                HubProxy.Invoke("invInvComplete", new object[] { false, "Chưa cài đặt đến cơ sở dữ liệu đồng bộ", 0 });
            }
            else
            {
                DbDataAdapter adapter = _factory.CreateDataAdapter();
                DbCommand cmd = conn.CreateCommand();
                try
                {
                    cmd.CommandText = sql;
                    adapter.SelectCommand = cmd;
                    DataTable dataTable = new DataTable();
                    adapter.Fill(dataTable);
                    if (dataTable.Rows.Count > 0)
                    {
                        ShowMsg("Có (" + dataTable.Rows.Count + ") dữ liệu hóa đơn cần đồng bộ", Color.Black);
                        ShowMsg("Bắt đầu đồng bộ...", Color.Black);
                        JArray jArray = JArray.FromObject(dataTable);
                        // All rows go in one request. On success the count reported is the local
                        // row count, not a figure from the server.
                        var reInv = XLApi.MainController.PostRequest("FrmSoInvoiceTemp", "import", jArray);
                        if (reInv.success)
                        {
                            HubProxy.Invoke("invInvComplete", new object[] { reInv.success, reInv.message, dataTable.Rows.Count });
                            ShowMsg(string.Format("Đồng bộ thành công {0} hóa đơn", dataTable.Rows.Count), Color.Black);
                        }
                        else
                        {
                            HubProxy.Invoke("invInvComplete", new object[] { reInv.success, reInv.message, 0 });
                            ShowMsg(reInv.message, Color.Red);
                        }
                    }
                    else
                    {
                        HubProxy.Invoke("invInvComplete", new object[] { true, "Không có dữ liệu hóa đơn cần đồng bộ", 0 });
                        ShowMsg("Không có dữ liệu hóa đơn cần đồng bộ", Color.Black);
                    }                    
                }
                catch (Exception ex)
                {
                    HubProxy.Invoke("invInvComplete", new object[] { false, ex.Message, 0 });
                    ShowMsg(ex.Message, Color.Red);
                }
                finally
                {
                    adapter.Dispose();
                    cmd.Dispose();
                }
            }
        }

        void SigningComplete(string id, string serial, string tmp, string no, string status)
        {
            // Shows a line only for status C and A; any other status is ignored. The serial,
            // template and number arguments are not used.
            if (status == "C")
                ShowMsg(id + " signed", Color.Green);
            else if (status == "A")
                ShowMsg(id + " converted", Color.Green);
        }

        /// <summary>
        /// Huy hóa đơn điện tử
        /// </summary>
        /// <param name="invoiceid"></param>
        private void CancelBill(string invoiceid)
        {
            // Handles billCanceling. After the token test it posts reCpt, fetches the invoice PDF
            // and the stored XML, signs only the XML (reason Cancel) and sends both to
            // convertBillToken. The PDF is forwarded as fetched, base64 encoded. Failures go back
            // as billSigningFailure, while success sends nothing over the hub.
            string errorMsg = string.Empty;
            //chuyển trạng thái hóa đơn thành PP
            JObject partialParam = new JObject();
            partialParam["invoiceid"] = invoiceid;
            
            // The saved PIN is tested against the token before any server call. A failed test
            // sends billSigningFailure and ends the handler.
            if (!TestCert(Properties.Settings.Default.CertPwd))
            {
                HubProxy.Invoke("billSigningFailure", new object[] { invoiceid, false, "Không thể kết nối đến chữ ký số" });
            }
            else
            {
                string pdfFileSigned = string.Empty;                
                // The reCpt reply is not checked, and processing continues whatever it returns.
                XLApi.MainController.PostRequest("FrmSoInvHeader", "reCpt", partialParam);
                // get base 64 pdf file                        
                var result = XLApi.MainController.GetFile("frmsoinvheader/view?id=" + invoiceid);
                if (result != null)
                {
                    if (result.success)
                    {
                        ActionFileResult pdfFile = result as ActionFileResult;
                        if (pdfFile.file != null)
                        {
                            pdfFileSigned = Convert.ToBase64String(pdfFile.file);
                        }
                        else
                        {
                            errorMsg = "Mẫu in chưa được cài đặt";
                        }
                    }
                    else errorMsg = result.message;
                }

                string xmlFileSigned = string.Empty;
                #region ký số xml
                // result is reused for every request, so the checks after the signing steps look
                // at whichever call ran last.
                result = XLApi.MainController.GetFile("frmsoinvheader/downloadSignedXmlFile?invoiceid=" + invoiceid);

                if (result != null)
                {
                    ActionFileResult xmlFile = result as ActionFileResult;
                    // If the XML download fails or signing returns null, xmlFileSigned stays empty
                    // and the PDF alone can still be sent.
                    if (xmlFile.success && xmlFile.file != null)
                    {
                        string plainString = Encoding.UTF8.GetString(xmlFile.file);
                        using (MemoryStream signed = SignXmlFile(plainString, Properties.Settings.Default.CertPwd, "Cancel"))
                        {
                            if (signed != null)
                                xmlFileSigned = Convert.ToBase64String(signed.ToArray());
                        }
                    }
                }
                #endregion

                // convertBillToken is posted only when no error was recorded and at least one file
                // is present. If both files are empty and no error was set, nothing is sent and no
                // failure is reported.
                if (String.IsNullOrEmpty(errorMsg) && (!String.IsNullOrEmpty(pdfFileSigned) || !String.IsNullOrEmpty(xmlFileSigned)))
                {
                    if (!String.IsNullOrEmpty(pdfFileSigned)) partialParam["pdfFile"] = pdfFileSigned;
                    if (!String.IsNullOrEmpty(xmlFileSigned)) partialParam["xmlFile"] = xmlFileSigned;

                    result = XLApi.MainController.PostRequest("FrmSoInvHeader", "convertBillToken", partialParam);
                    if (result == null || !result.success)
                    {
                        errorMsg = "Có lỗi xảy ra khi ký số";
                        if (result != null) errorMsg = result.message;
                    }
                }

                // Picks up a refusal from the last request, replacing any earlier message. For
                // example, when the PDF step already failed and the XML download then fails, the
                // XML message is the one reported.
                if (result != null && !result.success)
                {
                    errorMsg = result.message;
                }

                if (!String.IsNullOrEmpty(errorMsg))
                {
                    HubProxy.Invoke("billSigningFailure", new object[] { invoiceid, false, errorMsg });
                    ShowMsg(errorMsg, Color.Red);
                }
            }
        }

        /// <summary>
        /// Signs a PDF with a cancellation stamp: a visible CMS detached signature on the last
        /// page, with reason Cancel and the cancel resource image as its graphic. It returns the
        /// result as base64, or null when there is no certificate or any step throws.
        /// </summary>
        private string SignReturnPdfFile(byte[] pdfFile, string pwd)
        {
            try
            {
                if (cert != null)
                {
                    using (MemoryStream signedPdfMs = new MemoryStream())
                    {
                        #region pkcs1
                        RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert.PrivateKey;
                        if (Properties.Settings.Default.SignMethod != "Y")
                        {
                            SecureString pwdSecure = new SecureString();
                            foreach (char c in pwd)
                            {
                                pwdSecure.AppendChar(c);
                            }
                            var cp = new CspParameters(privateKey.CspKeyContainerInfo.ProviderType, privateKey.CspKeyContainerInfo.ProviderName, privateKey.CspKeyContainerInfo.KeyContainerName, null, pwdSecure);
                            cp.Flags = CspProviderFlags.NoPrompt;
                            privateKey = new RSACryptoServiceProvider(cp);
                        }
                        #endregion
                        using (iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(pdfFile))
                        {
                            // With append set to true, the signature is added as an incremental
                            // update, so signatures already in the file stay valid.
                            using (iTextSharp.text.pdf.PdfStamper stamper = iTextSharp.text.pdf.PdfStamper.CreateSignature(reader,
                                        signedPdfMs,
                                        '\0',
                                        null,
                                        true))
                            {
                                iTextSharp.text.pdf.PdfSignatureAppearance appearance = stamper.SignatureAppearance;

                                // The size of the last page, where the stamp goes, is used to
                                // center the box.
                                iTextSharp.text.Rectangle pageSize = reader.GetPageSize(reader.NumberOfPages);

                                string cnName = GetCNName(cert);
                                Bitmap bmp = new Bitmap(410, 210);
                                RectangleF rectf = new RectangleF(20, 5, 400, 200);
                                Graphics graphics = Graphics.FromImage(bmp);
                                graphics.DrawImage(Properties.Resources.cancel, 0, 0, 410, 210);
                                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                graphics.Flush();

                                //signature
                                appearance.Reason = "Cancel";
                                appearance.SignatureGraphic = iTextSharp.text.Image.GetInstance(bmp, ImageFormat.Png);
                                appearance.SignatureRenderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                                appearance.Layer2Font = new iTextSharp.text.Font(iTextSharp.text.Font.FontFamily.COURIER, 1, iTextSharp.text.Font.NORMAL, iTextSharp.text.BaseColor.WHITE);

                                //create a visible box around the signature
                                int ySign = Convert.ToInt32(pageSize.Height - 70) / 2;
                                // The local xSign/ySign hide the fields and center the box. For a
                                // 595 by 842 page, x is (595 - 140) / 2 = 227 and y is (842 - 70)
                                // / 2 = 386, giving a 300 by 70 box starting at (227, 386).
                                int xSign = Convert.ToInt32(pageSize.Width - 140) / 2;
                                iTextSharp.text.Rectangle signaturePosition = new iTextSharp.text.Rectangle(xSign, ySign, xSign + 300, ySign + 70);
                                appearance.SetVisibleSignature(signaturePosition, reader.NumberOfPages, null);

                                iTextSharp.text.pdf.security.X509Certificate2Signature sgn = new iTextSharp.text.pdf.security.X509Certificate2Signature(cert, hashAlgorithmNames[_hashAlgorithmIndex]);

                                //Note that we need to pass a chain to be able to do the signature of a timestamp
                                X509CertificateParser parser = new X509CertificateParser();

                                Org.BouncyCastle.X509.X509Certificate[] chain = { parser.ReadCertificate(cert.RawData) };

                                // Creating the signature
                                iTextSharp.text.pdf.security.MakeSignature.SignDetached(appearance, sgn, chain, null, null, null, 0, iTextSharp.text.pdf.security.CryptoStandard.CMS);
                            }
                        }
                        return Convert.ToBase64String(signedPdfMs.ToArray());
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                string processID = DateTime.Now.ToString("yyMMdd-HHmmssfff");
                ShowMsg(string.Format("Có lỗi xảy ra khi ký số, vui lòng kiểm tra lại thiết bị ký số. TAC ({0})", processID), Color.Red);
                AddLog("error", MainController.USER.operatorid, "SignReturnPdfFile", ex.Message + " Stack: " + ex.StackTrace.Replace(Environment.NewLine, " "), processID);
                return null;
            }
        }

        /// <summary>
        /// Phát hành hóa đơn
        /// </summary>
        /// <param name="invoiceid"></param>
        private void PaperBill(string invoiceid)
        {
            // Handles billPapering. After the token test it finds the invoice's print template and
            // refreshes xSign/ySign when the template changed. It then fetches the rendered PDF,
            // signs the XML from getXmlFileEx with reason Paper, and posts both to
            // convertBillToken. The PDF is forwarded unsigned, base64 encoded, and errors go back
            // as billSigningFailure.
            string errorMsg = string.Empty;
            JObject partialParam = new JObject();
            partialParam["invoiceid"] = invoiceid;
            // formid SIV and the data array holding the invoice id are the filter sent to
            // FrmSoDefinition get, whose first row supplies the template list.
            partialParam["formid"] = "SIV";
            if (!TestCert(Properties.Settings.Default.CertPwd))
            {
                HubProxy.Invoke("billSigningFailure", new object[] { invoiceid, false, "Không thể kết nối đến chữ ký số" });
            }
            else
            {
                JArray jArray1 = new JArray();
                partialParam["data"] = jArray1;

                JObject jObject1 = new JObject();
                jObject1["invoiceid"] = invoiceid;
                jArray1.Add(jObject1);

                var result = XLApi.MainController.PostRequest("FrmSoDefinition", "get", partialParam);
                if (result != null && result.success)
                {
                    if (result.data != null)
                    {
                        JArray jDef = result.data as JArray;
                        // The definition's details list the print templates per invoice type.
                        // Without a row or details, there is nothing to print.
                        if (jDef.Count == 0 || jDef[0]["details"] == null)
                        {
                            errorMsg = "Mẫu in chưa được cài đặt";
                        }
                        else
                        {
                            JArray jPrint = jDef[0]["details"] as JArray;
                            // An empty code, meaning no template for this invoice's type, ends the
                            // work without an error message. Because the definition request
                            // succeeded, no failure is sent to the hub.
                            string prtCode = GetPrintCode(invoiceid, jPrint);
                            if (!String.IsNullOrEmpty(prtCode))
                            {
                                #region lấy tọa độ của mẫu
                                // Coordinates are fetched only when the template differs from the
                                // cached one. Only positive parsed values replace the current
                                // ones; for example, xaxis 380 with a blank yaxis sets xSign to
                                // 380 and leaves ySign unchanged.
                                if (invtemplate != prtCode)
                                {
                                    JObject jPrt1 = new JObject();
                                    jPrt1["id"] = prtCode;
                                    ActionResult reInv1 = XLApi.MainController.PostRequest("FrmCsPrint", "get", jPrt1);
                                    if (reInv1 != null && reInv1.success)
                                    {
                                        JArray d = reInv1.data as JArray;
                                        if (d != null && d.Count == 1)
                                        {
                                            string tmp = Convert.ToString(d[0]["xaxis"]);
                                            float tmpf = 0;
                                            Single.TryParse(tmp, out tmpf);
                                            if (tmpf > 0)
                                                xSign = tmpf;

                                            tmp = Convert.ToString(d[0]["yaxis"]);
                                            tmpf = 0;
                                            Single.TryParse(tmp, out tmpf);
                                            if (tmpf > 0)
                                                ySign = tmpf;
                                        }
                                    }
                                    // Cached even if the coordinate lookup failed, so later
                                    // invoices with the same template keep the current
                                    // coordinates.
                                    invtemplate = prtCode;
                                }
                                #endregion
                                #region ký số nội dung tờ khai và gửi lên server
                                partialParam["dataSource"] = "SIV"; // nguon de len o dau, chung ta se filter chung
                                // partialParam now carries invoiceid, formid, data, dataSource and
                                // printCode. It is reused for getPdf and then for
                                // convertBillToken, with the files added.
                                partialParam["printCode"] = invtemplate;

                                string pdfFileSigned = string.Empty;
                                #region ký số pdf
                                result = XLApi.MainController.GetFile("FrmCsPrint", "getPdf", partialParam);
                                if (result != null)
                                {
                                    if (result.success)
                                    {
                                        ActionFileResult pdfFile = result as ActionFileResult;
                                        if (pdfFile.file != null)
                                            pdfFileSigned = Convert.ToBase64String(pdfFile.file);
                                        else
                                        {
                                            errorMsg = "Mẫu in chưa được cài đặt";
                                        }
                                    }
                                    else errorMsg = result.message;
                                }
                                #endregion
                                string xmlFileSigned = string.Empty;
                                #region ký số xml
                                JObject partialParam2 = new JObject();
                                partialParam2["invoiceid"] = invoiceid;
                                result = XLApi.MainController.PostRequest("FrmSoInvHeader", "getXmlFileEx", partialParam2);
                                if (result != null)
                                {
                                    if (result.success && result.data != null)
                                    {
                                        // The XML arrives as the text of the data token. It is
                                        // signed with an enveloped signature whose Id is Paper,
                                        // then base64 encoded.
                                        using (MemoryStream signed = SignXmlFile(result.data.ToString(), Properties.Settings.Default.CertPwd, "Paper"))
                                        {
                                            if (signed != null)
                                                xmlFileSigned = Convert.ToBase64String(signed.ToArray());
                                        }
                                    }
                                }
                                #endregion
                                if (String.IsNullOrEmpty(errorMsg) && (!String.IsNullOrEmpty(pdfFileSigned) || !String.IsNullOrEmpty(xmlFileSigned)))
                                {
                                    if (!String.IsNullOrEmpty(pdfFileSigned)) partialParam["pdfFile"] = pdfFileSigned;
                                    if (!String.IsNullOrEmpty(xmlFileSigned)) partialParam["xmlFile"] = xmlFileSigned;

                                    result = XLApi.MainController.PostRequest("FrmSoInvHeader", "convertBillToken", partialParam);
                                    if (result == null || !result.success)
                                    {
                                        errorMsg = "Có lỗi xảy ra khi ký số";
                                        if (result != null) errorMsg = result.message;
                                    }
                                }
                                #endregion
                            }
                        }
                    }
                    else
                    {
                        errorMsg = "Mẫu in chưa được cài đặt";
                    }
                }

                // Whichever request ran last decides the final error message when it was refused.
                if (result != null && !result.success)
                {
                    errorMsg = result.message;
                }

                if (!String.IsNullOrEmpty(errorMsg))
                {
                    HubProxy.Invoke("billSigningFailure", new object[] { invoiceid, false, errorMsg });
                    ShowMsg(errorMsg, Color.Red);
                }
            }
        }

        /// <summary>
        /// Phát hành hóa đơn
        /// </summary>
        /// <param name="invoiceid"></param>
        private void SignBill(string invoiceid)
        {
            // Handles billSigning, the issuing flow. After the token test it finds the print
            // template, refreshes the coordinates and calls proceedBill, then writes the returned
            // invoice number back to the sync database when one is set. It signs the PDF and the
            // XML locally (reason Publish) and posts them to signBillToken with einvstatus C. Any
            // failure is sent back as billSigningFailure with the invoice id.
            string errorMsg = string.Empty;
            JObject partialParam = new JObject();

            // jDef keeps the definition row so UpdateSqlInvoice can read the table and column
            // names from it.
            JObject jDef = new JObject();
            partialParam["invoiceid"] = invoiceid;
            partialParam["formid"] = "SIV";
            JArray jArray1 = new JArray();
            partialParam["data"] = jArray1;

            JObject jObject1 = new JObject();
            jObject1["invoiceid"] = invoiceid;
            
            if (!TestCert(Properties.Settings.Default.CertPwd))
            {
                HubProxy.Invoke("billSigningFailure", new object[] { invoiceid, false, "Không thể kết nối đến chữ ký số" });
            }
            else
            {
                // The invoice id is added to the data array only after the token test passes.
                // partialParam already holds a reference to that array.
                jArray1.Add(jObject1);

                var result = XLApi.MainController.PostRequest("FrmSoDefinition", "get", partialParam);
                if (result != null && result.success)
                {
                    if (result.data != null)
                    {
                        JArray jDef1 = result.data as JArray;
                        if (jDef1.Count == 0 || jDef1[0]["details"] == null)
                        {
                            errorMsg = "Mẫu in chưa được cài đặt";
                        }
                        else
                        {
                            jDef = jDef1[0] as JObject;
                            JArray jPrint = jDef1[0]["details"] as JArray;
                            string prtCode = GetPrintCode(invoiceid, jPrint);
                            if (!String.IsNullOrEmpty(prtCode))
                            {
                                #region lấy tọa độ của mẫu
                                if (invtemplate != prtCode)
                                {
                                    JObject jPrt1 = new JObject();
                                    jPrt1["id"] = prtCode;
                                    ActionResult reInv1 = XLApi.MainController.PostRequest("FrmCsPrint", "get", jPrt1);
                                    if (reInv1 != null && reInv1.success)
                                    {
                                        JArray d = reInv1.data as JArray;
                                        if (d != null && d.Count == 1)
                                        {
                                            string tmp = Convert.ToString(d[0]["xaxis"]);
                                            float tmpf = 0;
                                            Single.TryParse(tmp, out tmpf);
                                            if (tmpf > 0)
                                                xSign = tmpf;

                                            tmp = Convert.ToString(d[0]["yaxis"]);
                                            tmpf = 0;
                                            Single.TryParse(tmp, out tmpf);
                                            if (tmpf > 0)
                                                ySign = tmpf;
                                        }
                                    }
                                    invtemplate = prtCode;
                                }
                                #endregion
                                #region ký số nội dung tờ khai và gửi lên server
                                partialParam["dataSource"] = "SIV"; // nguon de len o dau chung ta se filter chung
                                partialParam["printCode"] = invtemplate;

                                // proceedBill runs before any file is fetched. Its data rows carry
                                // the invoice number, serial, template and source id that
                                // UpdateSqlInvoice writes back.
                                result = XLApi.MainController.PostRequest("FrmSoInvHeader", "proceedBill", partialParam);
                                if (result != null && result.success)
                                {
                                    // The write-back happens before signing, so the local record
                                    // is updated even if signing fails later.
                                    if (conn != null && jDef != null)
                                    {
                                        UpdateSqlInvoice(jDef, result.data as JArray);
                                    }

                                    string pdfFileSigned = string.Empty;
                                    #region ký số pdf
                                    //Gọi server lấy file pdf và ký số trên client
                                    result = XLApi.MainController.GetFile("FrmCsPrint", "getPdf", partialParam);
                                    if (result != null)
                                    {
                                        if (result.success)
                                        {
                                            ActionFileResult pdfFile = result as ActionFileResult;
                                            if (pdfFile.file != null)
                                            {
                                                // The unsigned PDF is kept as a fallback. If
                                                // SignPdfFileIText returns null (no certificate or a
                                                // signing error), the unsigned file is what gets
                                                // sent.
                                                pdfFileSigned = Convert.ToBase64String(pdfFile.file);
                                                using (MemoryStream signedPdfMs = SignPdfFileIText(pdfFile.file, Properties.Settings.Default.CertPwd, "Publish"))
                                                {
                                                    if (signedPdfMs != null)
                                                        pdfFileSigned = Convert.ToBase64String(signedPdfMs.ToArray());
                                                }
                                            }
                                            else
                                            {
                                                errorMsg = "Mẫu in chưa được cài đặt";
                                            }
                                        }
                                        else errorMsg = result.message;
                                    }
                                    #endregion

                                    string xmlFileSigned = string.Empty;
                                    #region ký số xml
                                    JObject partialParam2 = new JObject();
                                    partialParam2["invoiceid"] = invoiceid;
                                    result = XLApi.MainController.PostRequest("FrmSoInvHeader", "getXmlFileEx", partialParam2);
                                    if (result != null)
                                    {
                                        if (result.success && result.data != null)
                                        {
                                            using (MemoryStream signed = SignXmlFile(result.data.ToString(), Properties.Settings.Default.CertPwd, "Publish"))
                                            {
                                                if (signed != null)
                                                    xmlFileSigned = Convert.ToBase64String(signed.ToArray());
                                            }
                                        }
                                    }
                                    #endregion

                                    if (String.IsNullOrEmpty(errorMsg) && (!String.IsNullOrEmpty(pdfFileSigned) || !String.IsNullOrEmpty(xmlFileSigned)))
                                    {
                                        if (!String.IsNullOrEmpty(pdfFileSigned)) partialParam["pdfFile"] = pdfFileSigned;
                                        if (!String.IsNullOrEmpty(xmlFileSigned)) partialParam["xmlFile"] = xmlFileSigned;
                                        // C is sent as the new e-invoice status along with the
                                        // signed files.
                                        partialParam["einvstatus"] = "C";

                                        result = XLApi.MainController.PostRequest("FrmSoInvHeader", "signBillToken", partialParam);
                                        if (result == null || !result.success)
                                        {
                                            errorMsg = "Có lỗi xảy ra khi ký số";
                                            if (result != null) errorMsg = result.message;
                                        }
                                    }
                                }
                                #endregion
                            }
                        }
                    }
                    else
                    {
                        errorMsg = "Mẫu in chưa được cài đặt";
                    }
                }

                // A refusal from the last request overrides the message, as in the other bill
                // handlers.
                if (result != null && !result.success)
                {
                    errorMsg = result.message;
                }

                if (!String.IsNullOrEmpty(errorMsg))
                {
                    HubProxy.Invoke("billSigningFailure", new object[] { invoiceid, false, errorMsg });
                    ShowMsg(errorMsg, Color.Red);
                }
            }
        }

        /// <summary>
        /// Adds a visible CMS detached signature to the last page of the PDF, using the shared
        /// certificate and the selected hash, and returns the signed bytes in a MemoryStream. It
        /// returns null when there is no certificate or any step throws. The box shows a bitmap of
        /// the cks resource with the signer's CN and today's date drawn on top.
        /// </summary>
        private MemoryStream SignPdfFileIText(byte[] file, string pwd, string reason)
        {
            try
            {
                if (cert != null)
                {
                    using (MemoryStream unsigned = new MemoryStream(file))
                    {
                        using (MemoryStream signedPdfMs = new MemoryStream())
                        {
                            #region pkcs1
                            RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert.PrivateKey;
                            if (Properties.Settings.Default.SignMethod != "Y")
                            {
                                SecureString pwdSecure = new SecureString();
                                foreach (char c in pwd)
                                {
                                    pwdSecure.AppendChar(c);
                                }
                                var cp = new CspParameters(privateKey.CspKeyContainerInfo.ProviderType, privateKey.CspKeyContainerInfo.ProviderName, privateKey.CspKeyContainerInfo.KeyContainerName, null, pwdSecure);
                                cp.Flags = CspProviderFlags.NoPrompt;
                                privateKey = new RSACryptoServiceProvider(cp);
                            }
                            #endregion
                            // CreateSignature with version '\0' keeps the source PDF version. This
                            // overload does not append, so the file is written out whole with the
                            // signature.
                            using (iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(unsigned))
                            {
                                using (iTextSharp.text.pdf.PdfStamper stamper = iTextSharp.text.pdf.PdfStamper.CreateSignature(reader,
                                            signedPdfMs,
                                            '\0'))
                                {
                                    iTextSharp.text.pdf.PdfSignatureAppearance appearance = stamper.SignatureAppearance;

                                    // Ky bởi: [tên CA]
                                    // Ngày ký: [Ngày tháng năm]
                                    string content = "Ký bởi: " + GetCNName(cert) + "\n" +
                                                    "Ngày ký: " + DateTime.Today.ToString("dd/MM/yyyy");
                                    // The canvas is 410 by 210 pixels. The text is fitted into the
                                    // 400 by 200 rectangle, inset 5 pixels, and centered both
                                    // ways.
                                    using (Bitmap bmp = new Bitmap(410, 210))
                                    {
                                        using (Graphics graphics = Graphics.FromImage(bmp))
                                        {
                                            graphics.DrawImage(Properties.Resources.cks, 0, 0, 410, 210);
                                            graphics.SmoothingMode = SmoothingMode.AntiAlias;
                                            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                            using (Font original = new Font("Arial", 120, FontStyle.Regular, GraphicsUnit.Pixel))
                                            {
                                                int space = 5;
                                                var rect = new Rectangle(space, space, 400, 200);
                                                // Starts from a 120-pixel Arial and scales it to fit
                                                // the rectangle; see FindFont.
                                                var smallerSize = FindFont(graphics, content, rect.Size, original);
                                                var sf = new StringFormat()
                                                {
                                                    Alignment = StringAlignment.Center,
                                                    LineAlignment = StringAlignment.Center
                                                };
                                                graphics.DrawString(content, smallerSize, new SolidBrush(Color.Black), rect, sf);
                                            }
                                            graphics.Flush();

                                            //signature
                                            appearance.Reason = reason;
                                            appearance.SignatureGraphic = iTextSharp.text.Image.GetInstance(bmp, ImageFormat.Png);
                                            appearance.SignatureRenderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                                            // The description layer uses a 1-point white font, so
                                            // the text iTextSharp adds next to the graphic hardly
                                            // shows.
                                            appearance.Layer2Font = new iTextSharp.text.Font(iTextSharp.text.Font.FontFamily.COURIER, 1, iTextSharp.text.Font.NORMAL, iTextSharp.text.BaseColor.WHITE);

                                            //create a visible box around the signature
                                            iTextSharp.text.Rectangle signaturePosition = new iTextSharp.text.Rectangle(xSign, ySign, xSign + 300, ySign + 70);
                                            // The box is 300 by 70 at (xSign, ySign) on the last
                                            // page, and PDF coordinates start at the lower-left
                                            // corner. With the defaults it spans 430 to 730 across
                                            // and 60 to 130 up.
                                            appearance.SetVisibleSignature(signaturePosition, reader.NumberOfPages, null);

                                            // iTextSharp signs through the certificate's own
                                            // private key with the hash name taken from
                                            // hashAlgorithmNames.
                                            iTextSharp.text.pdf.security.X509Certificate2Signature sgn = new iTextSharp.text.pdf.security.X509Certificate2Signature(cert, hashAlgorithmNames[_hashAlgorithmIndex]);

                                            //Note that we need to pass a chain to be able to do the signature of a timestamp
                                            X509CertificateParser parser = new X509CertificateParser();

                                            // The chain holds only the signer certificate,
                                            // converted to a BouncyCastle certificate from its raw
                                            // bytes.
                                            Org.BouncyCastle.X509.X509Certificate[] chain = { parser.ReadCertificate(cert.RawData) };

                                            // Creating the signature
                                            iTextSharp.text.pdf.security.MakeSignature.SignDetached(appearance, sgn, chain, null, null, null, 0, iTextSharp.text.pdf.security.CryptoStandard.CMS);
                                        }
                                    }
                                }
                            }

                            // Returned from inside the using blocks, so the stream is already
                            // disposed. Callers only call ToArray, which MemoryStream still allows
                            // after disposal.
                            return signedPdfMs;
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // The TAC shown to the user is the same timestamp id written on the log line, so a
                // reported code leads to the stack trace.
                string processID = DateTime.Now.ToString("yyMMdd-HHmmssfff");
                ShowMsg(string.Format("Có lỗi xảy ra khi ký số, vui lòng kiểm tra lại thiết bị ký số. TAC ({0})", processID), Color.Red);
                AddLog("error", MainController.USER.operatorid, "SignPdfFileIText", ex.Message + " Stack: " + ex.StackTrace.Replace(Environment.NewLine, " "), processID);
                return null;
            }
        }

        /// <summary>
        /// Scales PreferedFont so the measured text fits Room, using the smaller of the height and
        /// width ratios, then shrinks it 30% more for strings of 50 characters or fewer. For
        /// example, text measuring 800 by 150 in a 400 by 200 room gives ratios 1.33 and 0.5, so
        /// size 120 becomes 60, then 42 for a short string. The new font takes only the family and
        /// size, with the constructor's default style and unit.
        /// </summary>
        Font FindFont(System.Drawing.Graphics g, string longString, Size Room, Font PreferedFont)
        {
            SizeF RealSize = g.MeasureString(longString, PreferedFont);
            float HeightScaleRatio = Room.Height / RealSize.Height;
            float WidthScaleRatio = Room.Width / RealSize.Width;
            float ScaleRatio;
            if (HeightScaleRatio < WidthScaleRatio)
                ScaleRatio = HeightScaleRatio;
            else
                ScaleRatio = WidthScaleRatio;
            float ScaleFontSize = PreferedFont.Size * ScaleRatio;
            if (longString.Length <= 50) ScaleFontSize *= 0.7f;
            return new Font(PreferedFont.FontFamily, ScaleFontSize);
        }

        /// <summary>
        /// Writes the server-assigned invoice number, and optionally the template and serial, back
        /// into the source row of the sync database. Table and column names come from the
        /// definition row dSOD and are spliced into the SQL text, while values go in as parameters.
        /// It acts only when returninvoiceno is Y, invoicetable and invoicenofield are set, dx has
        /// exactly one row, and that row has a sourceid.
        /// </summary>
        void UpdateSqlInvoice(JObject dSOD, JArray dx)
        {
            string sourceid = string.Empty;
            string returninvoiceno = Convert.ToString(dSOD["returninvoiceno"]);
            if (returninvoiceno != "Y") return;

            string invtablename = Convert.ToString(dSOD["invoicetable"]);
            string recordidname = Convert.ToString(dSOD["recordidfield"]);
            string invtemplatename = Convert.ToString(dSOD["invtemplatefield"]);
            string serialname = Convert.ToString(dSOD["serialfield"]);
            string invoicenoname = Convert.ToString(dSOD["invoicenofield"]);

            if (!String.IsNullOrEmpty(invtablename) && !String.IsNullOrEmpty(invoicenoname) && dx.Count == 1)
            {
                sourceid = Convert.ToString(dx[0]["sourceid"]);
                if (!String.IsNullOrEmpty(sourceid))
                {
                    // For example, invoicetable INV, invoicenofield NO, serialfield SER and
                    // recordidfield ID, with no template field, give: UPDATE INV SET NO=@invoiceno
                    // , SER = @serial WHERE ID = @sourceid.
                    string sql = string.Format("UPDATE {0} SET {1}=@invoiceno", invtablename, invoicenoname);
                    if (!String.IsNullOrEmpty(invtemplatename)) sql += string.Format(" , {0} = @invoicetemplate", invtemplatename);
                    if (!String.IsNullOrEmpty(serialname)) sql += string.Format(" , {0} = @serial", serialname);
                    sql += string.Format(" WHERE {0} = @sourceid", recordidname);

                    DbCommand cmd = conn.CreateCommand();
                    cmd.CommandText = sql;
                    DbParameter p1 = cmd.CreateParameter();
                    p1.ParameterName = "invoiceno";
                    p1.Value = Convert.ToString(dx[0]["invoiceno"]);
                    cmd.Parameters.Add(p1);
                    DbParameter p2 = cmd.CreateParameter();
                    p2.ParameterName = "sourceid";
                    p2.Value = Convert.ToString(dx[0]["sourceid"]);
                    cmd.Parameters.Add(p2);
                    // The template and serial parameters are added only when their columns are
                    // part of the statement, so the parameter list matches the SQL text.
                    if (!String.IsNullOrEmpty(invtemplatename))
                    {
                        DbParameter p3 = cmd.CreateParameter();
                        p3.ParameterName = "invoicetemplate";
                        p3.Value = Convert.ToString(dx[0]["invoicetemplate"]);
                        cmd.Parameters.Add(p3);
                    }
                    if (!String.IsNullOrEmpty(serialname))
                    {
                        DbParameter p4 = cmd.CreateParameter();
                        p4.ParameterName = "serial";
                        p4.Value = Convert.ToString(dx[0]["serial"]);
                        cmd.Parameters.Add(p4);
                    }
                    try
                    {
                        // conn is kept closed between uses, so it is opened just for this
                        // statement and closed again in finally.
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        string processID = DateTime.Now.ToString("yyMMdd-HHmmssfff");
                        ShowMsg("Có lỗi khi cập nhật lại số hóa đơn. TAC=" + processID, Color.Red);
                        // The failing SQL text is logged with the TAC id. The hub caller is not
                        // told, and SignBill goes on to signing.
                        AddLog("error", MainController.USER.operatorid, "UpdateInvoice", ex.Message + ". sql=\"" + sql + "\"", processID);
                    }
                    finally
                    {
                        cmd.Dispose();
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the invoice's type through getAll and returns the invoicetemplate of the first
        /// print entry with the same invoicetype. It returns an empty string when the lookup fails,
        /// yields other than one row, or no entry matches.
        /// </summary>
        private string GetPrintCode(string invoiceid, JArray prints)
        {
            string prtcode = string.Empty;

            JObject partialParam = new JObject();
            partialParam["invoiceid"] = invoiceid;
            var reInv = XLApi.MainController.PostRequest("FrmSoInvHeader", "getAll", partialParam);
            if (reInv != null && reInv.success)
            {
                JArray dIntAdd = reInv.data as JArray;
                if (dIntAdd.Count == 1)
                {
                    string invtype = Convert.ToString(dIntAdd[0]["invoicetype"]);
                    foreach (JObject p in prints)
                    {
                        if (invtype == Convert.ToString(p["invoicetype"]))
                        {
                            prtcode = Convert.ToString(p["invoicetemplate"]);
                            break;
                        }
                    }
                }
            }
            return prtcode;
        }

        /// <summary>
        /// Adds an enveloped XML-DSig signature over the element with Id data, using the shared
        /// certificate, and returns the whole document in a MemoryStream. It returns null when
        /// there is no certificate or on any exception. The signature carries the certificate in
        /// KeyInfo and a SignatureProperties object with the reason and today's date. Its Id equals
        /// the reason, and it is placed under HDon/DSCKS/NBan, or under the root element when that
        /// path finds nothing.
        /// </summary>
        private MemoryStream SignXmlFile(string xmlString, string pwd, string reason = "Publish")
        {
            try
            {
                if (cert != null)
                {
                    using (MemoryStream signedXmlMs = new MemoryStream())
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xmlString);
                        doc.PreserveWhitespace = true;
                        SignedXml signedXml = new SignedXml(doc);
                        RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert.PrivateKey;
                        // When SignMethod isn't Y, the key is reopened through its CSP container
                        // with the saved PIN and NoPrompt, so no PIN dialog is raised. With Y, the
                        // certificate's key is used as it is and pwd is ignored.
                        if (Properties.Settings.Default.SignMethod != "Y")
                        {
                            SecureString pwdSecure = new SecureString();
                            foreach (char c in pwd)
                            {
                                pwdSecure.AppendChar(c);
                            }

                            CspParameters cp = new CspParameters()
                            {
                                ProviderType = privateKey.CspKeyContainerInfo.ProviderType,
                                ProviderName = privateKey.CspKeyContainerInfo.ProviderName,
                                KeyContainerName = privateKey.CspKeyContainerInfo.KeyContainerName,                                
                                KeyPassword = pwdSecure,
                                Flags = CspProviderFlags.NoPrompt
                            };
                            privateKey = new RSACryptoServiceProvider(cp);
                        }
                        Reference reference = new Reference();
                        // #data points at the element whose Id attribute is data. The enveloped
                        // transform leaves the signature element out of the digest, so the
                        // signature can sit inside the document it signs.
                        reference.Uri = "#data";

                        XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
                        reference.AddTransform(env);

                        signedXml.KeyInfo = GetKeyInfo(cert);
                        signedXml.AddReference(reference);
                        signedXml.SigningKey = privateKey;
                        // Add the signing time property
                        XmlDocument xmlDoc2 = new XmlDocument();
                        XmlNode node1 = xmlDoc2.CreateNode(XmlNodeType.Element, "SignatureProperties", "");
                        xmlDoc2.AppendChild(node1);
                        // reason is inserted into the markup text as it is, so it has to be plain
                        // text; the callers here pass Publish, Paper or Cancel. SigningTime holds
                        // only the date, in yyyy-MM-dd form.
                        node1.InnerXml = "<SignatureProperty><Reason>" + reason + "</Reason><SigningTime>" + DateTime.Today.ToString("yyyy-MM-dd") + "</SigningTime></SignatureProperty>";
                        System.Security.Cryptography.Xml.DataObject dataObject = new System.Security.Cryptography.Xml.DataObject();
                        dataObject.Data = xmlDoc2.ChildNodes;
                        signedXml.AddObject(dataObject);

                        signedXml.ComputeSignature();
                        XmlElement xmlDigitalSignature = signedXml.GetXml();
                        // Setting the Id to the reason gives each signature added to the same
                        // document its own Id, such as Publish or Cancel.
                        xmlDigitalSignature.SetAttribute("Id", reason);
                        // The XPath is relative to the document node, so it matches only when the
                        // root element is HDon.
                        XmlElement elem = (XmlElement)doc.SelectSingleNode("HDon/DSCKS/NBan");
                        if (elem == null)
                            elem = doc.DocumentElement;
                        elem.AppendChild(doc.ImportNode(xmlDigitalSignature, true));
                        doc.Save(signedXmlMs);
                        // Returned from inside its using block, so the stream is disposed. Callers
                        // only read it with ToArray.
                        return signedXmlMs;
                    }
                }
            }
            catch (Exception ex)
            {
                string processID = DateTime.Now.ToString("yyMMdd-HHmmssfff");
                ShowMsg(string.Format("Có lỗi xảy ra khi ký số, vui lòng kiểm tra lại thiết bị ký số. TAC ({0})", processID), Color.Red);
                AddLog("error", MainController.USER.operatorid, "SignXmlFile", ex.Message + " Stack: " + ex.StackTrace.Replace(Environment.NewLine, " "), processID);
                return null;
            }

            // Reached only when cert is null.
            return null;
        }

        /// <summary>
        /// Builds a KeyInfo with one X509Data clause holding the certificate and its subject name,
        /// so a verifier can take the public key from the signature itself.
        /// </summary>
        private KeyInfo GetKeyInfo(X509Certificate2 cert)
        {
            KeyInfo info = new KeyInfo();

            KeyInfoX509Data x509Data = new KeyInfoX509Data();
            x509Data.AddCertificate(cert);
            x509Data.AddSubjectName(cert.Subject);
            info.AddClause(x509Data);
		    return info;
        }

        /// <summary>
        /// Appends one line per call to a weekly log file under local_logs in the application
        /// folder, creating the folder and file when needed. The file name is the type, then the
        /// four-digit year, then the three-digit week number, then .log, for example error, the
        /// year, 007 and .log. Each line holds the timestamp, uid, process id in brackets, target
        /// and message, tab separated, with newlines turned into spaces.
        /// </summary>
        public static void AddLog(string type, string uid, string target, string message, string processID)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
		    GregorianCalendar _gc = new GregorianCalendar(GregorianCalendarTypes.Localized);
		    // Weeks start on Monday, and week 1 is the one containing the first day of the year,
		    // so numbers run from 001 to at most 054.
		    int weekNo = _gc.GetWeekOfYear(DateTime.Today, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
		    string filePath = baseDir + "local_logs\\" + type + DateTime.Today.Year.ToString("0000") + weekNo.ToString("000") +".log";
		    string dir = Path.GetDirectoryName(filePath);
		    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            if (!File.Exists(filePath))
            {
                using (StreamWriter sw = File.CreateText(filePath))
                {
                    sw.WriteLine(String.Format("[{0:yyyy-MM-dd HH:mm:ss}]\t{1}\t({2})\t{3}:\t{4}", DateTime.Now, uid, processID, target, message).Replace(Environment.NewLine, " "));
                }
            }
            else
            {
                // The existing file is opened for append with FileShare.Write, so another writer
                // can hold it at the same time.
                using (FileStream stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Write))
                {
                    using (StreamWriter sw = new StreamWriter(stream))
                    {
                        sw.WriteLine(String.Format("[{0:yyyy-MM-dd HH:mm:ss}]\t{1}\t({2})\t{3}:\t{4}", DateTime.Now, uid, processID, target, message).Replace(Environment.NewLine, " "));
                    }
                }
            }
            
        }
        #region Hubconnect event handler
        void Connection_StateChanged(StateChange obj)
        {
            // Every state change triggers StatusSend, which sends only once the state is
            // Connected.
            StatusSend();
        }

        void Connection_Closed()
        {
			// Also runs when the server drops the link. CloseConnection clears the certificate and
			// sync connection, so reconnecting goes through LoadSetting again, from ConnectButton
			// or a USB event.
			ShowMsg("Đã ngắt kết nối với máy chủ.", Color.Green);
            CloseConnection();
        }
        #endregion
        /// <summary>
        /// Maps the SqlType code to an ADO.NET provider factory: S is SQL Server, M is MySQL, O is
        /// Oracle, MSAccess is OLE DB, and anything else is ODBC. It stores the factory in the
        /// static _factory and returns a new, unopened connection from it.
        /// </summary>
        public static DbConnection CreateDbConnect(string type)
		{
			if (type == "S")
				_factory = DbProviderFactories.GetFactory("System.Data.SqlClient");
			else if (type == "M")
				_factory = DbProviderFactories.GetFactory("MySql.Data.MySqlClient");
			else if (type == "O")
				_factory = DbProviderFactories.GetFactory("System.Data.OracleClient");
			else if (type == "MSAccess")
				_factory = DbProviderFactories.GetFactory("System.Data.OleDb");
			else
                _factory = DbProviderFactories.GetFactory("System.Data.Odbc");
			if (_factory != null)
				return _factory.CreateConnection();
			return null;
		}

        void CheckSql()
        {
            // N means no sync database, and conn is then left as it was.
            string syncDB = Properties.Settings.Default.SqlType;
            if (syncDB == "N") return;
            
            conn = CreateDbConnect(syncDB);
            // A 15-second timeout goes into the connection string for SQL Server and Oracle. The
            // open-and-close below proves the settings, and a failure sets conn to null.
            conn.ConnectionString = getConnectString(syncDB,
                Properties.Settings.Default.SqlServer,
                Properties.Settings.Default.SqlUser,
                Properties.Settings.Default.SqlPwd,
                Properties.Settings.Default.SqlDb, 15);
            try
            {
                conn.Open();
                conn.Close();
                ShowMsg(string.Format("Kết nối thành công đến CSDL: {0}.{1}", Properties.Settings.Default.SqlServer, Properties.Settings.Default.SqlDb), Color.Black);
            }
            catch (Exception)
            {
                ShowMsg("Không kết nối được đến dữ liệu đồng bộ", Color.Red);
                conn = null;
            }
        }

        /// <summary>
        /// Builds a provider-specific connection string from its parts. Each type accepts its short
        /// code, a readable name or the provider's invariant name. It returns an empty string when
        /// server and dbname are both empty, the type is unknown, or an Oracle failover partner is
        /// given.
        /// </summary>
        public static string getConnectString(string type, string server, string uid, string pwd, string dbname = "", int timeout = 0, int port = 0, string Failover_Partner = null)
        {
            if (server == "" && dbname == "")
                return "";

            if (type == "S" || type == "MsSql" || type == "System.Data.SqlClient")
            {
                string sport = "";
                string sdbname = "";
                string failoverString = string.Empty;
                if (dbname != "")
                    sdbname = string.Format("database={0};", dbname);

                // The port is appended to the server after a comma only when it is set and not
                // 1433. For example, server db, port 1500, dbname inv and timeout 15 give
                // Server=db,1500;uid=…;pwd=…;Connect Timeout=15;database=inv;
                if (port != 0 && port != 1433)
                    sport = string.Format(",{0}", port);
                // The failover part carries its own leading semicolon because it comes last, after
                // the database part.
                if (!string.IsNullOrEmpty(Failover_Partner))
                    failoverString = string.Format(";Failover Partner={0}", Failover_Partner);

                return string.Format("Server={0}{4};uid={1};pwd={2};Connect Timeout={6};{3}{5}", server, uid, pwd, sdbname, sport, failoverString, timeout);
            }
            else if (type == "M" || type == "MySql" || type == "MySql.Data.MySqlClient")
            {
                string sport = "";
                string sdbname = "";
                if (dbname != "")
                    sdbname = string.Format("database={0};", dbname);
                if (port != 0)
                    sport = string.Format("port={0};", port);

                // The MySQL string ignores timeout and Failover_Partner.
                return string.Format("Server={0};uid={1};pwd={2};{3}{4}", server, uid, pwd, sdbname, sport);
            }
            else if (type == "O" || type == "Oracle" || type == "System.Data.OracleClient")
            {
                if (string.IsNullOrEmpty(Failover_Partner))
                    return string.Format("Data Source={0};User Id={1};Password={2};Connection Lifetime={3}", server, uid, pwd, timeout);
            }
            else if (type == "MSAccess")
            {
                // For MSAccess, dbname is the file path, and server and uid are not used.
                return string.Format("Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Jet OLEDB:Database Password={1};", dbname, pwd);
            }
            return "";
        }

        /// <summary>
        /// Marks setup complete only when TestCert can sign with the saved PIN. Otherwise hasConfig
        /// stays false, and any exception was already shown and logged by TestCert.
        /// </summary>
        void ConnectUSBToken()
        {
            if (TestCert(Properties.Settings.Default.CertPwd))
            {
                string cn = GetCNName(cert);
                ShowMsg("Đã kết nối với chứng thư \"" + cn + "\"", Color.Black);
                hasConfig = true;
                ConnectButtonEnable(true);
            }
        }

        delegate void ConnectButtonEnableCallback(bool val);
        /// <summary>
        /// Sets the connect button state from any thread, re-invoking itself on the toolstrip's UI
        /// thread when called from a hub callback or another background thread.
        /// </summary>
        private void ConnectButtonEnable(bool val)
        {
            if (tsMain.InvokeRequired)
            {
                ConnectButtonEnableCallback d = new ConnectButtonEnableCallback(ConnectButtonEnable);
                tsMain.Invoke(d, new object[] { val });
            }
            else
            {
                this.ConnectButton.Enabled = val;
            }
        }

        #region usb

        /// <summary>
        /// Starts a WMI watcher for removed Win32_USBHub instances, polled within 3 seconds, with
        /// USBRemoved as its handler. A failure stops the watcher and is otherwise ignored, so the
        /// app then runs without removal notifications.
        /// </summary>
        private void AddRemoveUSBHandler()
        {
            try
            {
                ConnectionOptions options = new ConnectionOptions();
                options.EnablePrivileges = true;
                ManagementScope scope = new ManagementScope("root\\CIMV2", options);
                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "__InstanceDeletionEvent";
                query.WithinInterval = new TimeSpan(0, 0, 3);
                query.Condition = @"TargetInstance ISA 'Win32_USBHub'";
                watcher = new ManagementEventWatcher(scope, query);
                watcher.EventArrived += new EventArrivedEventHandler(USBRemoved);
                watcher.Start();
            }
            catch (Exception e)
            {
                if (watcher != null)
                    watcher.Stop();
            }
        }

        /// <summary>
        /// Works like AddRemoveUSBHandler but for creation events, which are handled by USBAdded.
        /// </summary>
        private void AddInsertUSBHandler()
        {
            try
            {
                ConnectionOptions options = new ConnectionOptions();
                options.EnablePrivileges = true;
                ManagementScope scope = new ManagementScope("root\\CIMV2", options);
                WqlEventQuery query = new WqlEventQuery();
                query.EventClassName = "__InstanceCreationEvent";
                query.WithinInterval = new TimeSpan(0, 0, 3);
                query.Condition = @"TargetInstance ISA 'Win32_USBHub'";
                watcher = new ManagementEventWatcher(scope, query);
                watcher.EventArrived += new EventArrivedEventHandler(USBAdded);
                watcher.Start();
            }
            catch (Exception e)
            {
                if (watcher != null)
                    watcher.Stop();
            }
        }

        private void USBAdded(object sender, EventArrivedEventArgs e)
        {
            // WMI events arrive on a background thread, so the work is posted to the UI thread
            // with BeginInvoke.
            BeginInvoke(new MethodInvoker(USBAddedHandler));
        }
        /// <summary>
        /// Acts only while no certificate is confirmed and a user is logged in. If the current cert
        /// passes TestCert, it reruns LoadSetting. LoadSetting resets hasConfig itself, so the
        /// value passed to the button afterwards is whatever LoadSetting ended with.
        /// </summary>
        void USBAddedHandler()
        {
            if (!hasConfig)
            {
                if (MainController.USER != null)
                {
                    if (TestCert(Properties.Settings.Default.CertPwd))
                    {
                        ShowMsg("USB was plugged in", Color.Black);
                        hasConfig = true;
                        LoadSetting();
                        ConnectButtonEnable(hasConfig);
                    }
                }
            }
        }

        /// <summary>
        /// Reruns LoadSetting only when a hub connection object exists, so the certificate is
        /// looked up and tested again and the hub connection is rebuilt.
        /// </summary>
        void USBRemovedHandler()
        {
            if (Connection != null)
            {
                ShowMsg("USB was plugged out", Color.Black);
                LoadSetting();
            }
        }

        private void USBRemoved(object sender, EventArrivedEventArgs e)
        {
            BeginInvoke(new MethodInvoker(USBRemovedHandler));
        }

        #endregion

        /// <summary>
        /// Proves the token is usable by signing a fixed text with the selected hash and verifying
        /// it with the same key, and returns the verify result. It returns false when a PIN is
        /// required but empty, there is no certificate or private key, or anything throws.
        /// </summary>
        bool TestCert(string pwd)
        {            
            if (Properties.Settings.Default.SignMethod != "Y" && String.IsNullOrEmpty(pwd)) return false;
            if (cert == null || !cert.HasPrivateKey) return false;
            try
            {
                RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert.PrivateKey;
                // Reopens the key container with the PIN and NoPrompt, so a wrong PIN throws here
                // instead of raising a PIN dialog.
                if (Properties.Settings.Default.SignMethod != "Y")
                {
                    SecureString pwdSecure = new SecureString();
                    foreach (char c in pwd)
                    {
                        pwdSecure.AppendChar(c);
                    }

                    CspParameters cspParams = new CspParameters();
                    cspParams.KeyContainerName = privateKey.CspKeyContainerInfo.KeyContainerName;
                    cspParams.ProviderName = privateKey.CspKeyContainerInfo.ProviderName;
                    cspParams.ProviderType = privateKey.CspKeyContainerInfo.ProviderType;
                    cspParams.KeyPassword = pwdSecure;
                    cspParams.Flags = CspProviderFlags.NoPrompt;
                    privateKey = new RSACryptoServiceProvider(cspParams);
                    // PersistKeyInCsp keeps the key in its named container when this provider
                    // object is released, so the test leaves the stored key in place.
                    privateKey.PersistKeyInCsp = true;
                }
                string plainText = "plain text to sign";
                // Signing exercises the private key on the device. Verifying with the same
                // provider checks the round trip.
                byte[] signature = privateKey.SignData(Encoding.Unicode.GetBytes(plainText), hashAlgorithmNames[_hashAlgorithmIndex]);
                bool success = privateKey.VerifyData(Encoding.Unicode.GetBytes(plainText), hashAlgorithmNames[_hashAlgorithmIndex], signature);
                return success;
            }
            catch (Exception ex)
            {
                string processID = DateTime.Now.ToString("yyMMdd-HHmmssfff");
                ShowMsg("Không thể kết nối đến chữ ký số. TAC =" + processID, Color.Red);
                AddLog("error", MainController.USER.operatorid, "TestCert", ex.Message + " Stack: " + ex.StackTrace.Replace(Environment.NewLine, " "), processID);
            }
            return false;
        }

        delegate void ShowMsgCallback(string text, Color color);
        /// <summary>
        /// Appends a colored line to the log box and mirrors the message in the status label. It
        /// re-invokes itself on the UI thread when called from another thread.
        /// </summary>
        private void ShowMsg(string msg, Color color)
        {
            if (txtLogs.InvokeRequired)
            {
                ShowMsgCallback d = new ShowMsgCallback(ShowMsg);
                txtLogs.Invoke(d, new object[] { msg, color });
            }
            else
            {
                txtLogs.AppendText(msg + Environment.NewLine, color);

                statusText.Text = msg;
                statusText.ForeColor = color;
            }
        }

        /// <summary>
        /// Sends one JSON object to the server, and nothing unless the hub is connected. It holds
        /// the certificate name and tax code only after the certificate is confirmed, and the sync
        /// server and database only when conn exists. An empty object means neither is available.
        /// </summary>
        private void StatusSend()
        {   
            if (Connection != null && HubProxy != null && Connection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected)
            {
                JObject statusJson = new JObject();
                if (cert != null && hasConfig)
                {
                    statusJson["CertName"] = GetCNName(cert);                    
                    statusJson["MST"] = GetMST(cert);
                }
                if (conn != null)
                {
                    statusJson["SyncServer"] = conn.DataSource;
                    statusJson["SyncDb"] = conn.Database;
                }
                HubProxy.Invoke("invStatusSend", new object[] { statusJson });

                // Also re-posts the connection id through the heartbeat, with a null sender.
                dispatcherTimer_Tick(null, null);
            }            
        }

        /// <summary>
        /// Extracts the CN value from the subject. It cuts at the next '=' after CN=, steps back to
        /// the last comma before that point, and strips quotes. For example, CN=Foo, O=Bar, C=VN
        /// gives Foo, and O=Bar, CN=Foo takes the rest of the string, which is also Foo. Without
        /// CN=, the whole subject minus quotes is returned.
        /// </summary>
        public static string GetCNName(X509Certificate2 cert)
        {
            string cn = cert.SubjectName.Name;
            int idx = cn.IndexOf("CN=");
            if (idx != -1)
            {
                int endidx = cn.IndexOf("=", idx + 3);
                if (endidx == -1)
                {
                    endidx = cn.Length;
                }
                else
                {
                    cn = cn.Substring(0, endidx);
                    endidx = cn.LastIndexOf(",");
                }
                cn = cn.Substring(idx + 3, endidx - idx - 3).Trim();
            }
            cn = cn.Replace("\"", "").Replace("'", "");
            return cn;
        }

        private void setupBtn_Click(object sender, EventArgs e)
        {
            // Works only while the form is visible, which is why start-up defers it through
            // forceSetup.
            if (this.Visible)
            {
                SettingWindow settingWindow = new SettingWindow(cert);
                settingWindow.Owner = this;
                // Everything is reloaded only when OK is pressed and the dialog reports changes.
                if (settingWindow.ShowDialog() == DialogResult.OK)
                {
                    if (settingWindow.IsDirty)
                    {
                        LoadSetting();
                    }
                }
            }
        }

        private void ConnectButton_Click(object sender, EventArgs e)
        {
            // Connecting is a full reload: login, certificate lookup, sync database test and a new
            // hub connection.
            LoadSetting();
        }

        private void TrashButton_Click(object sender, EventArgs e)
        {
            txtLogs.Clear();
        }

        /// <summary>
        /// Opens the setup deferred by the constructor, shows the assembly version in the title and
        /// moves the form to the screen corner.
        /// </summary>
        private void FormMain_Load(object sender, EventArgs e)
        {
            if (forceSetup) setupBtn_Click(null, null);
            string ver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            
            this.Text = "Chữ ký số - Version: " + ver;
            PlaceLowerRight();
        }

        void SaveCookie(string cookie)
        {
            Properties.Settings.Default.Cookies = cookie;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Heartbeat, every two minutes while the timer runs. It re-posts the current connection id
        /// to usbTokenConnect and shows the server's message when refused.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (Connection != null)
            {
                //cp: Truyền cookies token = Connection.ConnectionId
                JObject partialParam = new JObject();
                partialParam["connectId"] = Connection.ConnectionId;
                var usbToken = XLApi.MainController.PostRequest("FrmSoInvHeader", "usbTokenConnect", partialParam);

                if (!usbToken.success)
                {
                    ShowMsg(usbToken.message, Color.Red);
                }

                // only the timer's own tick disconnects: CloseConnection sends the status, which comes back here
                if (!usbToken.success && sender != null)
                {
                    CloseConnection();
                }
            }
        }

        /// <summary>
        /// Drops the certificate and sync connection, tells the server the token is gone, stops the
        /// hub connection and heartbeat, and resets the UI to the stopped state. StatusSend runs
        /// first, while the hub may still be connected, so the server gets a status without
        /// certificate or database fields. When called from Connection_Closed, the hub is already
        /// down and that send is skipped.
        /// </summary>
        private void CloseConnection()
        {
            cert = null;
            conn = null;
            StatusSend();

            if (Connection != null && (Connection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected || Connection.State == Microsoft.AspNet.SignalR.Client.ConnectionState.Connecting))
                Connection.Stop();
            Connection = null;

            //cp: remove cookies khi đóng chương trình
            JObject partialParam = new JObject();
            // An empty connection id clears the server's link to this client.
            partialParam["connectId"] = "";
            var usbToken = XLApi.MainController.PostRequest("FrmSoInvHeader", "usbTokenConnect", partialParam);

            if (!usbToken.success)
            {
                ShowMsg(usbToken.message, Color.Red);
            }

            if (dispatcherTimer != null) dispatcherTimer.Stop();
            hasConfig = false;
            // The connect button stays enabled so the user can reconnect through LoadSetting.
            ConnectButtonEnable(true);
            SetNotifyIcon(Properties.Resources.stop);
            ShowMsg("Đã ngắt kết nối với máy chủ", Color.Red);
        }

        private void FormMain_SizeChanged(object sender, EventArgs e)
        {
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancelling the confirmation keeps the app open. Otherwise the connection is shut
            // down before the form closes.
            if (!forceClose)
            {
                if (MessageBox.Show(this, "Bạn có chắc muốn đóng chương trình", "Xác nhận", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }                   
            CloseConnection();
        }

        private void FormMain_MinimumSizeChanged(object sender, EventArgs e)
        {
            // A minimized form is hidden, so the app stays only in the notification area until
            // notifyIcon_DoubleClick shows it again.
            if (WindowState == FormWindowState.Minimized)
            {
                this.Visible = false;
            }
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            Show();
            this.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// Signs an XML file by hand: the user picks a file and a certificate, and the XML is
        /// signed with reason Publish and saved where the user chooses.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            string fileName = string.Empty;
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Filter = "Xml Files(*.xml)|*.xml";
            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                fileName = openFileDialog1.FileName;
                string plainString = File.ReadAllText(fileName);
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection stcollection = store.Certificates;
                X509Certificate2Collection sel = X509Certificate2UI.SelectFromCollection(stcollection, "Chọn chứng chỉ", "Chọn một chứng chỉ trong danh sách dùng để ký số", X509SelectionFlag.SingleSelection);
                if (sel.Count == 1)
                {
                    // The chosen certificate replaces the shared cert that hub signing uses as
                    // well. Cancelling the selection keeps the previous one.
                    cert = sel[0];
                }
                store.Close();
                // Switches the in-memory setting to Y so SignXmlFile uses the certificate's key
                // without a PIN. This method doesn't call Save, but the change holds for later
                // token tests and signing in this session.
                Properties.Settings.Default.SignMethod = "Y";
                using (MemoryStream signed = SignXmlFile(plainString, "",  "Publish"))
                {                    
                    var sfd = new SaveFileDialog();
                    sfd.Filter = "Xml Files(*.xml)|*.xml";

                    if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        File.WriteAllBytes(sfd.FileName, signed.ToArray());
                    }                    
                }
            }
        }

        /// <summary>
        /// Returns the text after MST: up to the next comma; for example, UID=MST:0101, CN=X gives
        /// 0101. Without MST:, the whole subject name is returned.
        /// </summary>
        private string GetMST(X509Certificate2 cert)
        {
            string SubjectName = cert.SubjectName.Name;
            int idx = SubjectName.IndexOf("MST:");
            if (idx != -1)
            {
                int endidx = SubjectName.IndexOf(",", idx + 1);
                if (endidx == -1) endidx = SubjectName.Length;
                SubjectName = SubjectName.Substring(idx + 4, endidx - idx - 4);
            }
            return SubjectName;
        }
    }
}
