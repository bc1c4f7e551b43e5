/*
 * Builds the environment each test runs in. It starts an InvoiceServer Server on a free loopback
 * port, resets every program setting to its default and saves it, and clears MainController's
 * static session state. Tests then call Configure, and ConfigureSync if they need the sync
 * database, before Start opens FormMain. Connected performs these steps in that order and waits
 * for the hub. Dispose confirms the form's close prompt, closes the form and stops the server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using InvoiceServer;
using Newtonsoft.Json.Linq;
using SellerSign;
using SellerSign.Properties;
using XLApi;

namespace Tests
{
    // The server stand-in on a free port of this machine, with the program's settings and client state cleared.
    sealed class Stand : IDisposable
    {
        /// <summary>
        /// The current user's certificate with MST:0101234567 and a private key. If none exists,
        /// First throws while the type is initialised.
        /// </summary>
        public static readonly X509Certificate2 Token = FindToken();
        /// <summary>
        /// The active tray colour, compared with the icon pixel at (16,16).
        /// </summary>
        public static readonly Color Active = Color.FromArgb(0x2e, 0x7d, 0x32);

        public readonly Server Server;
        public readonly string Host;
        public readonly string Signed;
        public FormMain Form;

        public Stand()
        {
            // Port 0 lets the system choose a free port. The probe is stopped so Server can bind
            // that port, which also names the Signed folder and keeps each Stand's files apart.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Host = "http://127.0.0.1:" + port;
            Signed = Path.Combine(Path.GetTempPath(), "sellersign-signed-" + port);
            Server = new Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json"), Signed);
            Server.Start();
            // Each setting is rebuilt from its default string through its type converter and then
            // saved, so no test sees values left by another.
            foreach (SettingsProperty setting in Settings.Default.Properties)
                Settings.Default[setting.Name] = TypeDescriptor.GetConverter(setting.PropertyType).ConvertFromInvariantString((string)setting.DefaultValue);
            Settings.Default.Save();
            // These static fields would otherwise carry over between tests in the same process.
            // Clearing them and replacing the cookie jar makes each Stand start logged out.
            MainController.USER = null;
            MainController.COOKIES = null;
            MainController.SERVER = null;
            MainController.IsSec = false;
            MainController.cookieJar = new CookieContainer();
        }

        // The program started with the settings of a user who has set it up, once its hub is connected.
        public static Stand Connected(bool sync = false)
        {
            Stand stand = new Stand();
            stand.Configure();
            if (sync) stand.ConfigureSync();
            stand.Start();
            stand.WaitForCall("hub connected");
            return stand;
        }

        // The settings a user leaves after logging in and choosing the certificate.
        public void Configure(string secretKey = "3f7910ac468e315f")
        {
            Settings.Default.Host = Host;
            Settings.Default.User = "admin";
            Settings.Default.Pwd = "123456";
            Settings.Default.SecKey = secretKey;
            Settings.Default.CertNo = Token.GetSerialNumberString();
            Settings.Default.Save();
        }

        // The sync database of stubs/accounting.sql, as the user sets it in Settings.
        public void ConfigureSync()
        {
            Settings.Default.SqlType = "M";
            Settings.Default.SqlServer = "localhost";
            Settings.Default.SqlUser = "sellersign";
            Settings.Default.SqlPwd = "sellersign";
            Settings.Default.SqlDb = "accounting";
            Settings.Default.Save();
        }

        // The program started as the user starts it.
        public FormMain Start()
        {
            Form = new FormMain();
            Form.Show();
            return Form;
        }

        public string Log
        {
            get { return Ui.Field<RichTextBox>(Form, "txtLogs").Text; }
        }

        public Color Tray
        {
            get { return Ui.Field<NotifyIcon>(Form, "notifyIcon").Icon.ToBitmap().GetPixel(16, 16); }
        }

        public List<JToken> WaitForCall(string name, int count = 1)
        {
            // Messages are pumped until at least count calls exist, and then all of them are
            // returned. [0] is the first call and Last() is the newest.
            Ui.WaitFor(() => Server.CallsTo(name).Count >= count);
            return Server.CallsTo(name);
        }

        public void Dispose()
        {
            // Closing the form asks for confirmation, so a Yes answer is queued before Close.
            if (Form != null && !Form.IsDisposed)
            {
                Ui.OnMessageBox(DialogResult.Yes);
                Form.Close();
            }
            Server.Stop();
        }

        static X509Certificate2 FindToken()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // The tax code is matched in the subject, and a private key is required for signing.
            X509Certificate2 token = store.Certificates.Cast<X509Certificate2>().First(c => c.Subject.Contains("MST:0101234567") && c.HasPrivateKey);
            store.Close();
            return token;
        }
    }
}
