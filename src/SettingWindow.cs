/*
 * Edits the application's persisted settings through Settings.Default, where most handlers write
 * their value and call Save at once. The form has three parts: choosing and test-signing a
 * certificate, logging in to the portal through a captcha, and checking a database connection.
 * Each of the three sets IsDirty when it stores a change. SettingWindow_Load fills the controls
 * from the settings, which can raise some of those handlers, and then clears IsDirty so that
 * loading alone does not count as a change. The constructor must fill both combo lists before
 * Load, or assigning SelectedValue would match nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Data.Common;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using XLApi;
using SellerSign.Properties;
using System.Diagnostics;

namespace SellerSign
{
    public partial class SettingWindow : Form
    {
        /// <summary>
        /// Set to true when the certificate, signing mode, portal login or database settings are
        /// stored or reset; cleared at the end of SettingWindow_Load.
        /// </summary>
        public bool IsDirty { get; set; }
        /// <summary>
        /// The certificate currently chosen, passed in by the caller and replaced by cerBtn_Click;
        /// null when none is chosen or after the signing mode changes.
        /// </summary>
        private X509Certificate2 cert = null;
        /// <summary>
        /// Combo-box row: Name is bound as ValueMember (the stored code) and Text as DisplayMember
        /// (the shown label).
        /// </summary>
        class ComboBoxItem
        {
            public string Name { get; set; }
            public string Text { get; set; }
        }
        /// <summary>
        /// The lists are bound only after InitializeComponent has created the combo boxes.
        /// </summary>
        public SettingWindow(X509Certificate2 c)
        {
            IsDirty = false;
            cert = c;
            InitializeComponent();
            LoadDbType();
            LoadSignType();
        }

        /// <summary>
        /// The Name codes are what SqlType stores and what CheckSql passes to
        /// FormMain.CreateDbConnect; "N" switches the database fields off.
        /// </summary>
        private void LoadDbType()
        {
            List<ComboBoxItem> items = new List<ComboBoxItem>();
            items.Add(new ComboBoxItem() { Name = "S", Text = "Ms SQL" });
            items.Add(new ComboBoxItem() { Name = "M", Text = "MySQL" });
            items.Add(new ComboBoxItem() { Name = "O", Text = "Oracle" });
            items.Add(new ComboBoxItem() { Name = "MSAccess", Text = "MS Access" });
            items.Add(new ComboBoxItem() { Name = "N", Text = "None" });
            sqlType.DisplayMember = "Text";
            sqlType.ValueMember = "Name";
            sqlType.DataSource = items;
        }


        /// <summary>
        /// Each Name is later passed as the hash algorithm name to SignData and VerifyData in
        /// TestCert.
        /// </summary>
        private void LoadSignType()
        {
            List<ComboBoxItem> items = new List<ComboBoxItem>();
            items.Add(new ComboBoxItem() { Name = "MD5", Text = "MD5" });
            items.Add(new ComboBoxItem() { Name = "SHA1", Text = "SHA1" });
            items.Add(new ComboBoxItem() { Name = "SHA256", Text = "SHA256" });
            items.Add(new ComboBoxItem() { Name = "SHA512", Text = "SHA512" });
            signAlgorithm.DisplayMember = "Text";
            signAlgorithm.ValueMember = "Name";
            signAlgorithm.DataSource = items;
        }

        /// <summary>
        /// Also raised when SettingWindow_Load sets Checked from the saved value, so a saved true
        /// rewrites the Run entry each time the form opens.
        /// </summary>
        private void cbAutoStart_CheckedChanged(object sender, EventArgs e)
        {
            Settings.Default.AutoStart = cbAutoStart.Checked;
            Settings.Default.Save();
            if (Settings.Default.AutoStart)
                InstallMeOnStartUp();
            else UnInstallMeOnStartUp();
        }

        /// <summary>
        /// Adds a value under the current user's Run key, named after the assembly and holding its
        /// file path; Windows starts the program at logon from that key.
        /// </summary>
        private void InstallMeOnStartUp()
        {
            try
            {
                RegistryKey reg = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                Assembly curAssembly = Assembly.GetExecutingAssembly();
                reg.SetValue(curAssembly.GetName().Name, curAssembly.Location);
                // Any failure here is swallowed, so the saved AutoStart flag can be true while no
                // Run entry exists.
                reg.Close();
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Removes the Run value; DeleteValue throws when the value is missing, and that case is
        /// caught and ignored.
        /// </summary>
        private void UnInstallMeOnStartUp()
        {
            try
            {
                RegistryKey reg = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                Assembly curAssembly = Assembly.GetExecutingAssembly();
                reg.DeleteValue(curAssembly.GetName().Name);
                reg.Close();
            }
            catch
            {
                
            }
        }
       
        private void cbShowOnOpen_CheckedChanged(object sender, EventArgs e)
        {
            Settings.Default.ShowWhenOpen = cbShowOnOpen.Checked;
            Settings.Default.Save();
        }

        /// <summary>
        /// SignMethod holds "Y" when checked and "N" otherwise.
        /// </summary>
        private void cbSignType_CheckedChanged(object sender, EventArgs e)
        {
            // True only when the checkbox disagrees with the stored mode, so setting Checked to
            // the saved value during Load changes nothing.
            bool isDirty = (cbSignType.Checked && Settings.Default.SignMethod!= "Y")
                || (!cbSignType.Checked && Settings.Default.SignMethod=="Y");
            if (cbSignType.Checked) Settings.Default.SignMethod = "Y";
            else Settings.Default.SignMethod = "N";
            // The earlier certificate test ran under the other mode, so the certificate is dropped
            // and must be chosen and tested again.
            if(isDirty)
            {
                cert = null;
                CertName.Text = "Vui lòng chọn chữ ký số";
                Settings.Default.Save();
                IsDirty = true;
            }
        }

        /// <summary>
        /// SelectedValue is the item's Name; appending "" turns a null selection into an empty
        /// string rather than null.
        /// </summary>
        private void signAlgorithm_SelectionChangeCommitted(object sender, EventArgs e)
        {
            Settings.Default.SignAlgorithm = signAlgorithm.SelectedValue+"";
            Settings.Default.Save();
        }

        /// <summary>
        /// Picks a certificate from the current user's personal store, then test-signs with it
        /// before saving its serial number.
        /// </summary>
        private void cerBtn_Click(object sender, EventArgs e)
        {
            X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection certificates = my.Certificates;
            X509Certificate2Collection sel = X509Certificate2UI.SelectFromCollection(certificates, "Chọn chứng chỉ", "Chọn một chứng chỉ trong danh sách dùng để ký số", X509SelectionFlag.SingleSelection);
            // If the dialog is cancelled, cert keeps its earlier value and the test below runs on
            // that one.
            if(sel.Count==1){
                cert = sel[0];
            }
            my.Close();

            //Kiem tra Cert
            try
            {
                // When SignMethod is not "Y", the password is asked for once here and saved with
                // the serial number. When it is "Y", an empty password is tested and none is
                // saved.
                if (Settings.Default.SignMethod != "Y")
                {
                    PromtPwd pwdWin = new PromtPwd();
                    pwdWin.Owner = this;
                    if (pwdWin.ShowDialog() == DialogResult.OK)
                    {
                        string pwd = pwdWin.Password;
                        if (TestCert(pwd))
                        {
                            LoadCert();
                            string certNo = cert.GetSerialNumberString();
                            Settings.Default.CertNo = certNo;
                            Settings.Default.CertPwd = pwd;
                            Settings.Default.Save();
                            IsDirty = true;
                        }
                    }
                }
                else
                {
                    if (TestCert(""))
                    {
                        LoadCert();
                        string certNo = cert.GetSerialNumberString();
                        Settings.Default.CertNo = certNo;
                        Settings.Default.Save();
                        IsDirty = true;
                    }
                }
            }
            catch(Exception ex)
            {
                // The timestamp works as a trace code: the same value goes into the log and into
                // the label text, so a user's report can be matched to a log entry.
                string tac = DateTime.Now.ToString("yyMMdd-HHmmssfff");
                FormMain.AddLog("error", MainController.USER != null ? MainController.USER.operatorid : "INIT", "Setting.certBtn_Click", ex.Message, tac);
                CertName.Text = "Không thể kết nối đến chữ ký số. TAC=" + tac;
            }
        }

        /// <summary>
        /// Sets the status label from the certificate's CN via FormMain.GetCNName, or the prompt
        /// text when there is none.
        /// </summary>
        private void LoadCert()
        {
            if(cert!=null)
            {
                string cn = FormMain.GetCNName(cert);
                CertName.Text = "Đã kết nối với chứng thư \"" + cn+"\"";
            } 
            else CertName.Text = "Vui lòng chọn chữ ký số";
        }

        /// <summary>
        /// Returns true only when a round trip works: the key signs a fixed text with the chosen
        /// algorithm and then verifies its own signature.
        /// </summary>
        private bool TestCert(string pwd)
        {
            // In the stored-password mode an empty password cannot be tested, so it fails at once
            // without touching the key.
            if (Settings.Default.SignMethod != "Y" && string.IsNullOrEmpty(pwd)) return false;
            if (cert == null || !cert.HasPrivateKey) return false;
            try
            {
                RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cert.PrivateKey;
                // In this mode the key container is reopened with the password and NoPrompt, so
                // the provider uses the given password instead of showing its own dialog.
                if (Settings.Default.SignMethod != "Y")
                {
                    SecureString pass = new SecureString();
                    foreach (char v in pwd)
                        pass.AppendChar(v);
                    CspParameters csp = new CspParameters
                    {
                        KeyContainerName = privateKey.CspKeyContainerInfo.KeyContainerName,
                        ProviderName = privateKey.CspKeyContainerInfo.ProviderName,
                        ProviderType = privateKey.CspKeyContainerInfo.ProviderType,
                        Flags = CspProviderFlags.NoPrompt,
                        KeyPassword = pass
                    };
                    privateKey = new RSACryptoServiceProvider(csp);
                    privateKey.PersistKeyInCsp = true;
                }
                string test = "plain text to sign";
                byte[] signData = privateKey.SignData(Encoding.Unicode.GetBytes(test), Settings.Default.SignAlgorithm);
                bool valid = privateKey.VerifyData(Encoding.Unicode.GetBytes(test), Settings.Default.SignAlgorithm, signData);
                return valid;
            }
            catch(Exception ex)
            {
                string tac = DateTime.Now.ToString("yyMMdd-HHmmssfff");
                FormMain.AddLog("error", MainController.USER != null ? MainController.USER.operatorid : "INIT", "Setting.TestCert", ex.Message + " Stack: " + ex.StackTrace.Replace(Environment.NewLine, " "), tac);
                // The label message is chosen by matching text in the exception message; any other
                // error gets the generic message.
                if (ex.Message.IndexOf("Invalid algorithm specified") != -1)
                    CertName.Text = "Sai thuật toán mã hóa dữ liệu. TAC=" + tac; 
                else if (ex.Message.IndexOf("Provider could not perform the action since the context was acquired as silent") != -1)
                    CertName.Text = "Chữ ký số không hỗ trợ nhập mật khẩu 1 lần. TAC=" + tac; 
                else CertName.Text = "Không thể kết nối đến chữ ký số. TAC=" + tac;
            }
            // Reached only after an exception has been logged.
            return false;
        }

        /// <summary>
        /// Login is enabled only when host, user, password and security code are all non-empty and
        /// a captcha image is shown.
        /// </summary>
        private void input_TextChanged(object sender, EventArgs e)
        {
            loginBtn.Enabled = !string.IsNullOrEmpty(hostTextBox.Text)
                && !string.IsNullOrEmpty(userTextBox.Text)
                && !string.IsNullOrEmpty(passwordTextBox.Text)
                && !string.IsNullOrEmpty(securityTextBox.Text)
                && imgCaptcha.BackgroundImage!=null;
        }

        /// <summary>
        /// Fetching a new captcha goes through the same path as leaving the host box.
        /// </summary>
        private void btnCaptcha_Click(object sender, EventArgs e)
        {
            host_LostFocus(null, null);
        }

        /// <summary>
        /// Normalises the host, sets MainController's protocol flag and server, gets config cookies
        /// if none are held yet, then loads a captcha image.
        /// </summary>
        private void host_LostFocus(object sender, EventArgs e)
        {
            string host = hostTextBox.Text;
            if (string.IsNullOrEmpty(host))
            {
                imgCaptcha.BackgroundImage = null;
                btnCaptcha.Enabled = false;
                return;
            }
            if (host.IndexOf("://") == -1) host = hostTextBox.Text = "http://" + host;
            // IsSec is set when "https" appears anywhere in the host text.
            if (host.IndexOf("https") != -1) MainController.IsSec = true;
            else MainController.IsSec = false;

            if (MainController.IsSec) MainController.SERVER = host.Substring(8);
            else MainController.SERVER = host.Substring(7);
            try
            {
                // The config call is made only when no cookies are held; its cookies are copied
                // into Settings here but saved only by a later Save call.
                if (string.IsNullOrEmpty(MainController.COOKIES)) if (MainController.GetConfig())
                {
                    Settings.Default.Cookies = MainController.COOKIES;
                }
                Image img = MainController.GetCaptchaImage();
                if (img != null)
                {
                    imgCaptcha.BackgroundImage = img;
                    btnCaptcha.Enabled = true;
                }
                else
                {
                    btnCaptcha.Enabled = false;
                    imgCaptcha.BackgroundImage = null;
                }
            }
            catch (Exception ex)
            {
                btnCaptcha.Enabled = false;
                MessageBox.Show(this, ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
            // A change of image raises no TextChanged, so the login button state is rechecked
            // here.
            input_TextChanged(null, null);
        }

        /// <summary>
        /// An empty result with USER set counts as success; otherwise the returned text is shown as
        /// the error.
        /// </summary>
        private void loginBtn_Click(object sender, EventArgs e)
        {
            string res = MainController.Login(userTextBox.Text, passwordTextBox.Text, securityTextBox.Text);
            if (string.IsNullOrEmpty(res) && MainController.USER != null)
            {
                //lay khoa bi mat
                JObject json = new JObject();
                json["userId"] = MainController.USER.operatorid;
                // Fetches a key for the logged-in operator through MainController.PostRequest; the
                // form stores it below as SecKey.
                ActionResult result = MainController.PostRequest("FrmCsOperator", "getSKey", json);
                Settings.Default.Host = hostTextBox.Text;
                Settings.Default.User = userTextBox.Text;
                Settings.Default.Pwd = passwordTextBox.Text;
                // Appending "" stores an empty string when data is null.
                Settings.Default.SecKey = result.data + "";
                Settings.Default.Cookies = MainController.COOKIES;
                Settings.Default.Save();
                MessageBox.Show(this, "Kết nối thành công", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                IsDirty = true;
            }
            else MessageBox.Show(this,res, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }

        /// <summary>
        /// Raised only by a user selection, not when Load sets SelectedValue; the saved type is
        /// written at once, before any connection test.
        /// </summary>
        private void sqlType_SelectionChangeCommitted(object sender, EventArgs e)
        {
            string type = "N";
            if (sqlType.SelectedValue != null) type = sqlType.SelectedValue +"";
            Settings.Default.SqlType = type;
            Settings.Default.Save();
            // "None" disables every database field and the connect button.
            if(type == "N")
            {
                sqlServer.Enabled = false;
                sqlUser.Enabled = false;
                sqlPwd.Enabled = false;
                sqlDb.Enabled = false;
                connectBtn.Enabled = false;
                IsDirty = true;
                browseBtn.Visible = false;
            }
            else
            {
                // MS Access needs only a file and a password, so the server and user rows are
                // hidden and the browse button is shown at the height of the database box.
                if (type == "MSAccess")
                {
                    sqlServerLabel.Visible = sqlServer.Visible = false;
                    sqlServer.Enabled = true;
                    sqlUser.Enabled = true;
                    sqlUserLabel.Visible = sqlUser.Visible = false;
                    sqlPwd.Enabled = true;
                    sqlDb.Enabled = true;
                    connectBtn.Enabled = true;
                    browseBtn.Visible = true;
                    browseBtn.Height = sqlDb.Height;
                }
                else
                {
                    sqlServerLabel.Visible = sqlServer.Visible = true;
                    sqlUserLabel.Visible = sqlUser.Visible = true;
                    sqlServer.Enabled = true;
                    sqlUser.Enabled = true;
                    sqlPwd.Enabled = true;
                    sqlDb.Enabled = true;
                    connectBtn.Enabled = true;
                    browseBtn.Visible = false;
                    browseBtn.Height = 0;
                }
            }
        }

        /// <summary>
        /// The chosen file path becomes the database value that CheckSql uses.
        /// </summary>
        private void browseBtn_Click(object sender, EventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = "MS Access (*.mdb;*.accdb)|*.mdb;*.accdb";
            if (fd.ShowDialog() == DialogResult.OK)
            {
                sqlDb.Text = fd.FileName;
            }
        }

        /// <summary>
        /// sqlType.Enabled acts as the mode flag: enabled means editing, so the click tests the
        /// connection; disabled means a test has passed and the fields are locked, so the click
        /// unlocks them.
        /// </summary>
        private void connectBtn_Click(object sender, EventArgs e)
        {
            if (sqlType.Enabled)CheckSql(false);
            else
            {
                sqlType.Enabled = true;
                sqlServer.Enabled = true;
                sqlUser.Enabled = true;
                sqlPwd.Enabled = true;
                sqlDb.Enabled = true;
                connectBtn.Text = "Kết nối";
            }
        }
        /// <summary>
        /// Opens and closes a connection built from the fields. On success it locks the fields;
        /// unless silent, it also saves them and sets IsDirty.
        /// </summary>
        private void CheckSql(bool silent)
        {
            string type = "N";
            if (sqlType.SelectedValue != null) type =sqlType.SelectedValue + "";
            if (type == "N")
            {
                sqlServer.Enabled = false;
                sqlUser.Enabled = false;
                sqlPwd.Enabled = false;
                sqlDb.Enabled = false;
                connectBtn.Enabled = false;
            }
            else
            {
                // An empty database value returns before any connection is tried and leaves the
                // fields unlocked.
                if (string.IsNullOrEmpty(sqlDb.Text)) return;
                DbConnection dbConn = FormMain.CreateDbConnect(type);
                dbConn.ConnectionString = FormMain.getConnectString(type, sqlServer.Text, sqlUser.Text, sqlPwd.Text, sqlDb.Text, 15, 0, null);
                try
                {
                    dbConn.Open();
                    dbConn.Close();
                    sqlType.Enabled = false;
                    sqlServer.Enabled = false;
                    sqlUser.Enabled = false;
                    sqlPwd.Enabled = false;
                    sqlDb.Enabled = false;
                    connectBtn.Text = "Kết nối lại";
                    // Load calls with silent true, so reopening the form shows no message box and
                    // does not mark the settings changed.
                    if (!silent)
                    {
                        Settings.Default.SqlType = type;
                        Settings.Default.SqlServer = sqlServer.Text;
                        Settings.Default.SqlUser = sqlUser.Text;
                        Settings.Default.SqlPwd = sqlPwd.Text;
                        Settings.Default.SqlDb = sqlDb.Text;
                        Settings.Default.Save();
                        MessageBox.Show(this, "Kết nối thành công", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        IsDirty = true;
                    }
                }
                catch (Exception ex)
                {
                    string tac = DateTime.Now.ToString("yyMMdd-HHmmssfff");
                    FormMain.AddLog("error", MainController.USER != null ? MainController.USER.operatorid : "INIT", "Setting.CheckSql", ex.Message, tac);
                    MessageBox.Show(this, "Kết nối thất bại. TAC=" + tac, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                finally
                {
                    // Disposed in finally, so the connection is released on both success and
                    // failure.
                    dbConn.Dispose();
                }
            }
        }

        /// <summary>
        /// Fills the controls from MainController and Settings. Setting the checkboxes can raise
        /// their handlers, so IsDirty is reset last.
        /// </summary>
        private void SettingWindow_Load(object sender, EventArgs e)
        {
            if(!string.IsNullOrEmpty(MainController.SERVER)) 
                hostTextBox.Text = MainController.Protocol + MainController.SERVER;
            userTextBox.Text = Settings.Default.User;
            passwordTextBox.Text = Settings.Default.Pwd;
            // Loads a captcha at once when a host is known, so login can proceed without leaving
            // the host box first.
            if (!string.IsNullOrEmpty(hostTextBox.Text))
            {
                host_LostFocus(null, null);
            }
            cbSignType.Checked = Settings.Default.SignMethod == "Y";
            cbShowOnOpen.Checked = Settings.Default.ShowWhenOpen;
            cbAutoStart.Checked = Settings.Default.AutoStart;
            sqlType.SelectedValue = Settings.Default.SqlType;
            signAlgorithm.SelectedValue = Settings.Default.SignAlgorithm;
            sqlServer.Text = Settings.Default.SqlServer;
            sqlUser.Text = Settings.Default.SqlUser;
            sqlPwd.Text = Settings.Default.SqlPwd;
            sqlDb.Text = Settings.Default.SqlDb;
            LoadCert();
            // The database fields are tested silently and locked when the saved connection works;
            // for the "N" type this is what disables them.
            CheckSql(true);
            IsDirty = false;
        }

        /// <summary>
        /// Closes with OK whether or not anything was changed; callers can check IsDirty to see
        /// whether anything was stored.
        /// </summary>
        private void closeBtn_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}
