/*
 * Registers or logs in a user by POSTing the username and password as JSON to the account server
 * and turning the JSON reply into an AccountInfo. Failures come back as a null result plus an out
 * error string, never as exceptions. Register and Login differ only in the endpoint path they pass
 * to the shared Call routine. DeviceIdentity separately returns a per-user device id kept in a
 * file under AppData, creating it on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Tuoping
{
    /// <summary>服务端通讯：注册 / 登录</summary>
    public static class AccountApi
    {
        private const string BaseUrl = "https://account-server.example";

        static AccountApi()
        {
            // 强制 TLS 1.2，避免旧版 .NET 握手失败
            try
            {
                // The assignment replaces the process-wide protocol setting, so it applies to
                // every HttpWebRequest in the process, not just these endpoints; a failure is
                // swallowed so the type initializer itself cannot throw.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch { }
        }

        public static AccountInfo Register(string username, string password, out string error)
        {
            return Call("/api/register", username, password, out error);
        }

        public static AccountInfo Login(string username, string password, out string error)
        {
            return Call("/api/login", username, password, out error);
        }

        /// <summary>
        /// Success requires a reply whose ok value converts to true and that also carries username
        /// and token; anything else returns null with error set. A non-success HTTP status makes
        /// GetResponse throw WebException, and the body of that error response is still parsed for
        /// an error field, falling back to the exception message when there is no response or it is
        /// not JSON.
        /// </summary>
        private static AccountInfo Call(string path, string username, string password, out string error)
        {
            error = "";
            try
            {
                Dictionary<string, object> req = new Dictionary<string, object>
                {
                    { "username", username },
                    { "password", password }
                };
                byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(req));
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
                http.Method = "POST";
                http.ContentType = "application/json; charset=utf-8";
                http.ContentLength = body.Length;
                http.Timeout = 15000;
                http.ReadWriteTimeout = 15000;
                using (Stream s = http.GetRequestStream())
                    s.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)http.GetResponse())
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    object ok = d.ContainsKey("ok") ? d["ok"] : null;
                    // For example, a reply with ok true, username a and token t yields an account.
                    // One with ok false and error taken returns null with error taken, and one
                    // lacking an error field gets the fixed default message.
                    if (ok != null && Convert.ToBoolean(ok) && d.ContainsKey("username") && d.ContainsKey("token"))
                    {
                        return new AccountInfo { Username = Convert.ToString(d["username"]), Token = Convert.ToString(d["token"]) };
                    }
                    error = d.ContainsKey("error") ? Convert.ToString(d["error"]) : "登录失败";
                }
            }
            catch (WebException wex)
            {
                try
                {
                    using (StreamReader reader = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                    {
                        Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                        error = d.ContainsKey("error") ? Convert.ToString(d["error"]) : wex.Message;
                    }
                }
                catch { error = wex.Message; }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return null;
        }
    }

    public static class DeviceIdentity
    {
        /// <summary>
        /// Returns an id that stays the same across runs for this user profile. A value stored in
        /// device.id is reused if it has at least 8 characters after trimming; otherwise a new one
        /// is generated and written there. Any exception makes it return the machine name instead,
        /// which is not saved.
        /// </summary>
        public static string GetId()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tuoping");
                string file = Path.Combine(dir, "device.id");
                if (File.Exists(file))
                {
                    string stored = File.ReadAllText(file).Trim();
                    if (stored.Length >= 8) return stored;
                }
                // The random GUID makes each new id unique even for the same machine and user
                // names. The SHA-256 digest is Base64-encoded, stripped of plus, slash and padding
                // characters, and cut to its first 24 remaining characters.
                string raw = Environment.MachineName + "|" + Environment.UserName + "|" + Guid.NewGuid().ToString("N");
                string id = Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("+", "").Replace("/", "").Replace("=", "").Substring(0, 24);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, id);
                return id;
            }
            catch { return Environment.MachineName; }
        }
    }
}
