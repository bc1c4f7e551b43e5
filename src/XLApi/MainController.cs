/*
 * Static HTTP client for the server. Every call goes through Send, which builds the URL from
 * Protocol, SERVER and a relative path, carries the session cookie, and turns the reply into an
 * ActionFileResult. SERVER and IsSec must be set before any call. GetConfig opens the session
 * whose cookie later calls, such as the captcha fetch and login, then reuse. SignIn sets USER for
 * both login kinds. All state is static and shared by every caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace XLApi
{
    /// <summary>
    /// Client of the e-invoice server. Every address is relative to Protocol + SERVER + "/":
    ///   GET  home/config                          opens a session; its cookie is kept in cookieJar and COOKIES
    ///   GET  home/captcha                         the session's captcha image (PNG)
    ///   POST home/login           {user, pwd, captcha}
    ///   POST home/loginWithSecKey {user, pwd, seckey}
    ///   POST {form}/{action}      JSON body
    ///   GET  {url}                a file, e.g. frmsoinvheader/view?id=...
    /// A JSON answer is {success, data, message}; any other answer is a file.
    /// </summary>
    public static class MainController
    {
        public static string SERVER;
        public static bool IsSec;
        /// <summary>
        /// Cookie header string for the server root, rewritten after each reply. It seeds cookieJar
        /// only when the jar holds no cookie for that root.
        /// </summary>
        public static string COOKIES;
        public static CookieContainer cookieJar = new CookieContainer();
        public static Operator USER;

        public static string Protocol
        {
            get { return IsSec ? "https://" : "http://"; }
        }

        public static bool GetConfig()
        {
            return Send("GET", "home/config", null).success;
        }

        public static Image GetCaptchaImage()
        {
            ActionFileResult result = Send("GET", "home/captcha", null);
            // Null when the reply was JSON, such as an error, or when the request failed, since
            // only a non-JSON reply fills file.
            if (result.file == null) return null;
            // The stream is not disposed because a GDI+ image needs its source stream for its
            // whole lifetime.
            return Image.FromStream(new MemoryStream(result.file));
        }

        public static string Login(string user, string pwd, string captcha)
        {
            JObject json = new JObject();
            json["user"] = user;
            json["pwd"] = pwd;
            json["captcha"] = captcha;
            return SignIn("home/login", json);
        }

        public static string LoginWithSecKey(string user, string pwd, string seckey)
        {
            JObject json = new JObject();
            json["user"] = user;
            json["pwd"] = pwd;
            json["seckey"] = seckey;
            return SignIn("home/loginWithSecKey", json);
        }

        public static ActionResult PostRequest(string form, string action, JToken data)
        {
            return Send("POST", form + "/" + action, data);
        }

        public static ActionResult GetFile(string url)
        {
            return Send("GET", url, null);
        }

        /// <summary>
        /// Despite the name, this POSTs form/action with the JSON body. A non-JSON reply's bytes
        /// are in the returned object, which is an ActionFileResult.
        /// </summary>
        public static ActionResult GetFile(string form, string action, JObject data)
        {
            return PostRequest(form, action, data);
        }

        private static string SignIn(string path, JObject json)
        {
            ActionResult result = Send("POST", path, json);
            // USER is cleared on failure, and also when the server answers success without data.
            USER = result.success && result.data != null ? result.data.ToObject<Operator>() : null;
            // An empty string means success. Otherwise it is the server's message or the
            // exception's message; this is null if the failing JSON had no message field.
            return result.success ? string.Empty : result.message;
        }

        private static ActionFileResult Send(string method, string path, JToken data)
        {
            ActionFileResult result = new ActionFileResult();
            try
            {
                // The trailing slash lets new Uri(root, path) keep any folder in SERVER. For
                // example, host/app plus home/login resolves to host/app/home/login.
                Uri root = new Uri(Protocol + SERVER + "/");
                Uri uri = new Uri(root, path);
                // CookieContainer.SetCookies takes a comma-separated list, while a Cookie header
                // separates pairs with semicolons, hence the Replace.
                if (!string.IsNullOrEmpty(COOKIES) && cookieJar.GetCookies(root).Count == 0)
                    cookieJar.SetCookies(root, COOKIES.Replace(';', ','));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = method;
                request.CookieContainer = cookieJar;
                if (data != null)
                {
                    // Compact UTF-8 JSON. Only calls with data get a body and a content type, so
                    // GETs send neither.
                    byte[] body = Encoding.UTF8.GetBytes(data.ToString(Newtonsoft.Json.Formatting.None));
                    request.ContentType = "application/json; charset=utf-8";
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (MemoryStream ms = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(ms);
                    // Read back after each reply so that a cookie the server just set is kept for
                    // later calls.
                    COOKIES = cookieJar.GetCookieHeader(root);
                    // The content type alone decides. A type containing json is parsed as
                    // {success, data, message}. Anything else, such as the PNG captcha or a PDF,
                    // counts as success with the raw bytes in file.
                    if ((response.ContentType ?? string.Empty).Contains("json"))
                    {
                        JObject json = JObject.Parse(Encoding.UTF8.GetString(ms.ToArray()));
                        // A missing or null success field reads as false.
                        result.success = (bool?)json["success"] ?? false;
                        result.data = json["data"];
                        result.message = (string)json["message"];
                    }
                    else
                    {
                        result.success = true;
                        result.file = ms.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends here instead of throwing: a non-2xx status (which GetResponse
                // raises as a WebException), a bad URL, or unparsable JSON all give success false
                // with the exception message.
                result.success = false;
                result.message = ex.Message;
            }
            return result;
        }
    }
}
