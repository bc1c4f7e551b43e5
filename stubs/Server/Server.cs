// Stand-in for the e-invoice server, which is not to be had: a plain server that speaks the HTTP/JSON scheme
// written down in SellerSign's XLApi.MainController and as much of the SignalR 2 protocol (negotiate, the
// serverSentEvents transport, start, send, abort) as Microsoft.AspNet.SignalR.Client 2.4.2 needs.
// Its data lives in memory, seeded from seed.json; the signed files it receives are written to an output folder.
// Every call it receives is printed, one line each.
//   mono InvoiceServer.exe <port> [seed.json] [output folder]
// Push a hub call to the connected clients (those registered with usbTokenConnect):
//   POST /push {"method":"billSigning","args":["HD001"]}
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InvoiceServer
{
    public class Call
    {
        public string Name;
        public JToken Data;
    }

    public class Server
    {
        class Session
        {
            public string Captcha;
            public JObject User;
            public string ConnectId;
        }

        class HubClient
        {
            public string Hub;
            public HttpListenerResponse Response;
        }

        readonly HttpListener listener = new HttpListener();
        readonly string outputFolder;
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly Dictionary<string, HubClient> clients = new Dictionary<string, HubClient>();
        readonly List<Call> received = new List<Call>();
        readonly Random random = new Random();
        int messageId;
        int lastInvoiceNo;

        public Server(int port, string seedFile, string outputFolder)
        {
            Data = JObject.Parse(File.ReadAllText(seedFile));
            this.outputFolder = outputFolder;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public JObject Data { get; private set; }

        public string LastCaptcha { get; private set; }

        public static void Main(string[] args)
        {
            string seed = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
            Server server = new Server(int.Parse(args[0]), seed, args.Length > 2 ? args[2] : "signed");
            server.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(outputFolder);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        public List<JToken> CallsTo(string name)
        {
            lock (received) return received.Where(c => c.Name == name).Select(c => c.Data).ToList();
        }

        // Sends a hub call to the clients whose connection id a session registered with usbTokenConnect;
        // answers how many got it.
        public int Push(string method, params object[] args)
        {
            int count = 0;
            List<string> registered;
            lock (sessions) registered = sessions.Values.Select(s => s.ConnectId).ToList();
            lock (clients)
            {
                foreach (KeyValuePair<string, HubClient> client in clients.Where(c => registered.Contains(c.Key)).ToList())
                {
                    JObject message = new JObject { { "H", client.Value.Hub }, { "M", method }, { "A", JArray.FromObject(args) } };
                    JObject envelope = new JObject { { "C", (++messageId).ToString() }, { "M", new JArray(message) } };
                    try
                    {
                        Write(client.Value.Response, "data: " + envelope.ToString(Formatting.None) + "\n\n");
                        count++;
                    }
                    catch (Exception)
                    {
                        clients.Remove(client.Key);
                    }
                }
            }
            Record("push " + method, JArray.FromObject(args));
            return count;
        }

        void Record(string name, JToken data)
        {
            lock (received) received.Add(new Call { Name = name, Data = data });
            string text = data == null ? "" : data.ToString(Formatting.None);
            Console.WriteLine(name + " " + (text.Length > 300 ? text.Substring(0, 300) + "..." : text));
        }

        void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath.Trim('/');
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                if (path.StartsWith("signalr/"))
                {
                    SignalR(context, path.Substring(8), body);
                    return;
                }
                JToken json = body.Length > 0 ? JToken.Parse(body) : null;
                if (path == "push")
                {
                    Reply(context, Ok(Push((string)json["method"], ((JArray)json["args"]).ToArray<object>())));
                    return;
                }
                Record(path, json ?? context.Request.Url.Query);
                Reply(context, Answer(SessionOf(context), path.ToLowerInvariant(), json, context.Request.QueryString));
            }
            catch (Exception ex)
            {
                Reply(context, Fail(ex.Message));
            }
        }

        Session SessionOf(HttpListenerContext context)
        {
            Cookie cookie = context.Request.Cookies["sid"];
            lock (sessions)
            {
                if (cookie != null && sessions.ContainsKey(cookie.Value)) return sessions[cookie.Value];
                string id = Guid.NewGuid().ToString("N");
                sessions[id] = new Session();
                context.Response.SetCookie(new Cookie("sid", id, "/"));
                return sessions[id];
            }
        }

        public void EndSessions()
        {
            lock (sessions) sessions.Clear();
        }

        object Answer(Session session, string path, JToken json, NameValueCollection query)
        {
            switch (path)
            {
                case "home/config":
                    return Ok(null);
                case "home/captcha":
                    session.Captcha = LastCaptcha = random.Next(10000, 99999).ToString();
                    return Captcha(session.Captcha);
                case "home/login":
                    if ((string)json["captcha"] != session.Captcha) return Fail("Mã bảo mật không đúng");
                    return LogIn(session, json, false);
                case "home/loginwithseckey":
                    return LogIn(session, json, true);
            }
            if (session.User == null) return Fail("Chưa đăng nhập hoặc phiên làm việc đã hết hạn");

            JObject invoice = Invoice(json is JObject ? (string)json["invoiceid"] : query["id"] ?? query["invoiceid"]);
            switch (path)
            {
                case "frmcsoperator/getskey":
                    return Ok(Rows("operators", "operatorid", (string)json["userId"]).Select(o => o["seckey"]).FirstOrDefault());
                case "frmcsnameaddress/get":
                    return Ok(new JArray(Rows("FrmCsNameAddress", "type", (string)json["type"]).Take((int?)json["limit"] ?? int.MaxValue)));
                case "frmcsnameaddress/import":
                case "frmicitem/import":
                case "frmsoinvoicetemp/import":
                    JArray table = (JArray)(Data[path.Split('/')[0]] ?? (Data[path.Split('/')[0]] = new JArray()));
                    foreach (JToken row in json) table.Add(row);
                    return Ok(json.Count());
                case "frmsodefinition/get":
                    return Ok(new JArray(Rows("FrmSoDefinition", "formid", (string)json["formid"])));
                case "frmcsprint/get":
                    return Ok(new JArray(Rows("FrmCsPrint", "id", (string)json["id"])));
                case "frmsoinvheader/usbtokenconnect":
                    session.ConnectId = (string)json["connectId"];
                    return Ok(null);
                case "frmsoinvheader/getall":
                    return Ok(invoice == null ? new JArray() : new JArray(invoice));
            }
            if (invoice == null) return Fail("Không tìm thấy hóa đơn");
            switch (path)
            {
                case "frmcsprint/getpdf":
                    return Rows("FrmCsPrint", "id", (string)json["printCode"]).Any() ? (object)Pdf(invoice) : Ok(null);
                case "frmsoinvheader/view":
                    return invoice["pdfFile"] != null ? Convert.FromBase64String((string)invoice["pdfFile"]) : Pdf(invoice);
                case "frmsoinvheader/proceedbill":
                    if ((string)invoice["einvstatus"] == "C") return Fail("Hóa đơn đã được ký số");
                    if (invoice["invoiceno"] == null)
                    {
                        invoice["invoiceno"] = (++lastInvoiceNo).ToString("0000000");
                        invoice["invoicetemplate"] = json["printCode"];
                        invoice["serial"] = Rows("FrmCsPrint", "id", (string)json["printCode"]).Select(p => p["serial"]).FirstOrDefault();
                    }
                    JObject numbered = new JObject();
                    foreach (string field in new[] { "sourceid", "invoiceno", "invoicetemplate", "serial" }) numbered[field] = invoice[field];
                    return Ok(new JArray(numbered));
                case "frmsoinvheader/getxmlfileex":
                    return Ok(Xml(invoice));
                case "frmsoinvheader/downloadsignedxmlfile":
                    if (invoice["xmlFile"] == null) return Fail("Hóa đơn chưa được ký số");
                    return Convert.FromBase64String((string)invoice["xmlFile"]);
                case "frmsoinvheader/recpt":
                    invoice["einvstatus"] = "PP";
                    return Ok(null);
                case "frmsoinvheader/signbilltoken":
                case "frmsoinvheader/convertbilltoken":
                    string status = path.EndsWith("signbilltoken") ? "C" : "A";
                    invoice["einvstatus"] = status;
                    foreach (string field in new[] { "pdfFile", "xmlFile" })
                    {
                        if (json[field] == null) continue;
                        invoice[field] = json[field];
                        File.WriteAllBytes(Path.Combine(outputFolder, invoice["invoiceid"] + "-" + path.Split('/')[1] + (field == "pdfFile" ? ".pdf" : ".xml")),
                            Convert.FromBase64String((string)json[field]));
                    }
                    ThreadPool.QueueUserWorkItem(_ => Push("billSigningComplete", (string)invoice["invoiceid"], (string)invoice["serial"],
                        (string)invoice["invoicetemplate"], (string)invoice["invoiceno"], status));
                    return Ok(null);
            }
            return Fail("Không hỗ trợ " + path);
        }

        object LogIn(Session session, JToken json, bool withSecretKey)
        {
            session.User = Rows("operators", "user", (string)json["user"]).Cast<JObject>().FirstOrDefault(o =>
                (string)o["pwd"] == (string)json["pwd"] && (!withSecretKey || (string)o["seckey"] == (string)json["seckey"]));
            if (session.User == null) return Fail("Tên đăng nhập hoặc mật khẩu không đúng");
            return Ok(new JObject { { "operatorid", session.User["operatorid"] } });
        }

        IEnumerable<JToken> Rows(string table, string field, string value)
        {
            return (Data[table] ?? new JArray()).Where(row => (string)row[field] == value);
        }

        JObject Invoice(string invoiceid)
        {
            return (JObject)Rows("FrmSoInvHeader", "invoiceid", invoiceid).FirstOrDefault();
        }

        static JObject Ok(object data)
        {
            return new JObject { { "success", true }, { "data", data == null ? null : JToken.FromObject(data) }, { "message", "" } };
        }

        static JObject Fail(string message)
        {
            return new JObject { { "success", false }, { "data", null }, { "message", message } };
        }

        static byte[] Captcha(string code)
        {
            using (Bitmap bitmap = new Bitmap(120, 40))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (MemoryStream ms = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString(code, new System.Drawing.Font(FontFamily.GenericSansSerif, 18), Brushes.DarkBlue, 8, 6);
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        static byte[] Pdf(JObject invoice)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                Document document = new Document(PageSize.A4);
                PdfWriter.GetInstance(document, ms);
                document.Open();
                document.Add(new Paragraph("INVOICE " + invoice["invoiceid"]));
                document.Add(new Paragraph("Template " + invoice["invoicetemplate"] + "  Serial " + invoice["serial"] + "  No. " + invoice["invoiceno"]));
                document.Add(new Paragraph("Buyer: " + invoice["customer"]));
                foreach (JToken line in invoice["lines"] ?? new JArray())
                    document.Add(new Paragraph(line["item"] + "  x" + line["qty"] + "  " + line["price"]));
                document.Close();
                return ms.ToArray();
            }
        }

        // The invoice XML: the part to sign carries Id="data"; the seller's signature goes into HDon/DSCKS/NBan.
        static string Xml(JObject invoice)
        {
            XElement lines = new XElement("DSHHDVu", (invoice["lines"] ?? new JArray()).Select(line => new XElement("HHDVu",
                new XElement("THHDVu", (string)line["item"]), new XElement("SLuong", (string)line["qty"]), new XElement("DGia", (string)line["price"]))));
            return new XElement("HDon",
                new XElement("DLHDon", new XAttribute("Id", "data"),
                    new XElement("TTChung", new XElement("KHMSHDon", (string)invoice["invoicetemplate"]),
                        new XElement("KHHDon", (string)invoice["serial"]), new XElement("SHDon", (string)invoice["invoiceno"])),
                    new XElement("NDHDon", new XElement("NMua", new XElement("Ten", (string)invoice["customer"])), lines)),
                new XElement("DSCKS", new XElement("NBan"))).ToString(SaveOptions.DisableFormatting);
        }

        void SignalR(HttpListenerContext context, string action, string body)
        {
            NameValueCollection query = context.Request.QueryString;
            string token = query["connectionToken"];
            switch (action)
            {
                case "negotiate":
                    string id = Guid.NewGuid().ToString();
                    // TryWebSockets is fixed to false, so the client never attempts WebSockets. A
                    // SignalR 2 server reports true where its host supports WebSockets.
                    Reply(context, new JObject {
                        { "Url", "/signalr" }, { "ConnectionToken", id }, { "ConnectionId", id }, { "KeepAliveTimeout", null },
                        { "DisconnectTimeout", 30.0 }, { "ConnectionTimeout", 110.0 }, { "TryWebSockets", false },
                        { "ProtocolVersion", query["clientProtocol"] }, { "TransportConnectTimeout", 5.0 }, { "LongPollDelay", 0.0 } });
                    return;
                case "connect":
                case "reconnect":
                    // Only serverSentEvents is served; any other transport gets 400. A SignalR 2
                    // server also offers webSockets, foreverFrame and longPolling.
                    if (query["transport"] != "serverSentEvents")
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                        return;
                    }
                    HttpListenerResponse response = context.Response;
                    response.ContentType = "text/event-stream";
                    response.SendChunked = true;
                    Write(response, "data: initialized\n\n");
                    Write(response, "data: {\"C\":\"" + messageId + "\",\"S\":1,\"M\":[]}\n\n");
                    lock (clients) clients[token] = new HubClient { Hub = (string)((JObject)JArray.Parse(query["connectionData"])[0]).GetValue("name", StringComparison.OrdinalIgnoreCase), Response = response };
                    Record("hub connected", token);
                    return;
                case "start":
                    Reply(context, new JObject { { "Response", "started" } });
                    return;
                case "send":
                    // Hub invocations are only recorded: no hub method runs, and the reply carries
                    // just the invocation id with no result. A SignalR 2 server runs the method
                    // and returns its result in R.
                    JObject invocation = JObject.Parse(Uri.UnescapeDataString(body.Substring(body.IndexOf('=') + 1).Replace('+', ' ')));
                    Record("hub " + invocation["M"], invocation["A"]);
                    Reply(context, new JObject { { "I", invocation["I"] } });
                    return;
                case "abort":
                    lock (clients)
                    {
                        HubClient client;
                        if (token != null && clients.TryGetValue(token, out client))
                        {
                            clients.Remove(token);
                            client.Response.Close();
                        }
                    }
                    Record("hub disconnected", token);
                    Reply(context, new byte[0]);
                    return;
            }
            // Any other action, including ping and poll, gets 404 here. A SignalR 2 server answers
            // ping with a pong response and serves poll for long polling.
            context.Response.StatusCode = 404;
            context.Response.Close();
        }

        static void Write(HttpListenerResponse response, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Flush();
        }

        static void Reply(HttpListenerContext context, object answer)
        {
            byte[] bytes = answer as byte[];
            if (bytes == null)
            {
                context.Response.ContentType = "application/json; charset=utf-8";
                bytes = Encoding.UTF8.GetBytes(((JToken)answer).ToString(Formatting.None));
            }
            else context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
