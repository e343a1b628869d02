/*
 * Caches the signed-in account as a JSON object with username and token fields in account.json
 * under the user's AppData folder. Load, Save and Clear each swallow their exceptions, so a
 * missing or unreadable file shows up only as a null from Load, and a failed write or delete goes
 * unnoticed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Tuoping
{
    /// <summary>服务器下发的账号信息</summary>
    public class AccountInfo
    {
        public string Username;
        public string Token;
    }

    /// <summary>账号缓存：保存在 %AppData%\Tuoping\account.json，切换账号时清除</summary>
    public static class AccountStore
    {
        private static string FilePath
        {
            // The directory is created on every access, so Save can write without checking first;
            // CreateDirectory does nothing when it already exists.
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tuoping");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "account.json");
            }
        }

        /// <summary>读取缓存的账号，失败则返回 null</summary>
        public static AccountInfo Load()
        {
            try
            {
                string json = File.ReadAllText(FilePath, Encoding.UTF8);
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> d = ser.Deserialize<Dictionary<string, object>>(json);
                object u, t;
                // Both keys must be present; an absent file, malformed JSON or a missing key all
                // end in null.
                if (d != null && d.TryGetValue("username", out u) && d.TryGetValue("token", out t))
                {
                    return new AccountInfo { Username = Convert.ToString(u), Token = Convert.ToString(t) };
                }
            }
            catch { }
            return null;
        }

        /// <summary>写入账号缓存</summary>
        public static void Save(AccountInfo info)
        {
            // A null info or an I/O failure is caught and ignored; otherwise the file is
            // overwritten whole.
            try
            {
                Dictionary<string, object> d = new Dictionary<string, object>
                {
                    { "username", info.Username },
                    { "token", info.Token }
                };
                string json = new JavaScriptSerializer().Serialize(d);
                File.WriteAllText(FilePath, json, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>切换账号：清除缓存</summary>
        public static void Clear()
        {
            try { File.Delete(FilePath); } catch { }
        }
    }
}
