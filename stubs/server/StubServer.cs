// 替身（stand-in）：拓屏的账号服务器、中继服务器与更新服务器，合在一个 TLS 端口上。
// 它不是真实服务，只在本机（127.0.0.1:443，经 hosts 指向 relay.example 与
// account-server.example）供试用与测试：首行是 HTTP 请求则按 HTTP 处理，否则按中继的行协议处理。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TuopingStub {
    public class StubServer {
        public string Version = "1.4.12";
        public string Url = "https://relay.example/download/win";
        public string Notes = "";
        public string ZipPath;
        public readonly List<KeyValuePair<string, int>> Servers = new List<KeyValuePair<string, int>>();

        private readonly X509Certificate2 _cert;
        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, Waiting> _waiting = new Dictionary<string, Waiting>();
        private readonly Random _random = new Random();
        private TcpListener _listener;

        private class Waiting {
            public TcpClient Tcp;
            public SslStream Host;
            public SslStream Tablet;
            public readonly ManualResetEvent Joined = new ManualResetEvent(false);
        }

        public StubServer(string pfxPath) {
            _cert = new X509Certificate2(pfxPath, "");
        }

        public void Start(IPAddress address, int port) {
            _listener = new TcpListener(address, port);
            _listener.Start();
            Thread t = new Thread(() => {
                while (true) {
                    TcpClient c;
                    try { c = _listener.AcceptTcpClient(); } catch { return; }
                    new Thread(() => Serve(c)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true };
            t.Start();
        }

        public void Stop() {
            try { _listener.Stop(); } catch { }
        }

        private void Serve(TcpClient tcp) {
            SslStream ssl = null;
            try {
                ssl = new SslStream(tcp.GetStream(), false);
                ssl.AuthenticateAsServer(_cert, false, SslProtocols.Tls12, false);
                string first = Wire.ReadLine(ssl);
                if (first == null) return;
                if (first.StartsWith("GET ") || first.StartsWith("POST ")) { ServeHttp(ssl, first); return; }
                if (first == "HOST" || first.StartsWith("HOST ")) { ServeHost(tcp, ssl, first); return; }
                if (first.StartsWith("JOIN ")) { ServeTablet(ssl, first.Substring(5).Trim()); return; }
                Wire.WriteLine(ssl, "ERR 未知命令");
            } catch (Exception ex) {
                Log("connection error: " + ex.Message);
            } finally {
                Close(ssl, tcp);
            }
        }

        // ---------- HTTP：账号与更新 ----------
        private void ServeHttp(Stream s, string requestLine) {
            string[] parts = requestLine.Split(' ');
            string path = parts.Length > 1 ? parts[1] : "/";
            int length = 0;
            string header;
            while (!string.IsNullOrEmpty(header = Wire.ReadLine(s))) {
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(header.Substring(15).Trim());
            }
            byte[] body = Wire.ReadExact(s, length) ?? new byte[0];
            string route = path.Split('?')[0];
            int status = 200;
            object answer;
            if (parts[0] == "POST" && (route == "/api/register" || route == "/api/login")) {
                Dictionary<string, object> req = null;
                try { req = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)); } catch { }
                answer = Account(route == "/api/register", Field(req, "username"), Field(req, "password"), out status);
            } else if (route == "/api/version") {
                answer = new Dictionary<string, object> {
                    { "version", Version }, { "url", Url }, { "notes", Notes },
                    { "servers", Servers.Select(p => new Dictionary<string, object> { { "host", p.Key }, { "p", p.Value } }).ToList() }
                };
            } else if (parts[0] == "GET" && route == new Uri(Url).AbsolutePath && ZipPath != null && File.Exists(ZipPath)) {
                Respond(s, 200, "application/zip", File.ReadAllBytes(ZipPath), requestLine);
                return;
            } else {
                status = 404;
                answer = new Dictionary<string, object> { { "ok", false }, { "error", "未找到" } };
            }
            Respond(s, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(answer)), requestLine);
        }

        private object Account(bool register, string username, string password, out int status) {
            string error = null;
            status = 200;
            lock (_passwords) {
                string stored;
                if (username.Length == 0 || password.Length == 0) { status = 400; error = "用户名和密码不能为空"; }
                else if (register && _passwords.ContainsKey(username)) { status = 409; error = "该用户名已被注册"; }
                else if (!register && (!_passwords.TryGetValue(username, out stored) || stored != Hash(password))) { status = 401; error = "用户名或密码错误"; }
                if (error != null) return new Dictionary<string, object> { { "ok", false }, { "error", error } };
                if (register) _passwords[username] = Hash(password);
                string token = Guid.NewGuid().ToString("N");
                _tokens.Add(token);
                return new Dictionary<string, object> { { "ok", true }, { "username", username }, { "token", token } };
            }
        }

        private static string Field(Dictionary<string, object> d, string name) {
            object v;
            return d != null && d.TryGetValue(name, out v) && v != null ? Convert.ToString(v) : "";
        }

        private static string Hash(string password) {
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
        }

        private static void Respond(Stream s, int status, string type, byte[] body, string requestLine) {
            string head = "HTTP/1.1 " + status + " " + (status == 200 ? "OK" : "Error") + "\r\nContent-Type: " + type +
                          "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(head);
            s.Write(h, 0, h.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
            Log(requestLine + " -> " + status);
        }

        // ---------- 中继：电脑端（HOST）与平板（JOIN 配对码） ----------
        private void ServeHost(TcpClient tcp, SslStream ssl, string line) {
            string[] parts = line.Split(' ');
            if (parts.Length > 1) {
                bool known;
                lock (_passwords) known = _tokens.Contains(parts[1]);
                if (!known) { Wire.WriteLine(ssl, "ERR 账号登录已失效，请重新登录"); Log("HOST refused: unknown token"); return; }
            }
            Waiting w = new Waiting { Tcp = tcp, Host = ssl };
            string code;
            lock (_waiting) {
                do { code = _random.Next(0, 1000000).ToString("D6"); } while (_waiting.ContainsKey(code));
                _waiting[code] = w;
            }
            Wire.WriteLine(ssl, "CODE " + code);
            Log("CODE " + code + (parts.Length > 3 ? " " + Encoding.UTF8.GetString(Convert.FromBase64String(parts[3])) : ""));
            while (!w.Joined.WaitOne(300)) {
                // 电脑端在配对前不发送数据：可读却无数据即已断开
                if (tcp.Client.Poll(0, SelectMode.SelectRead) && tcp.Available == 0) {
                    lock (_waiting) {
                        Waiting still;
                        if (_waiting.TryGetValue(code, out still) && still == w) { _waiting.Remove(code); Log("HOST left " + code); return; }
                    }
                }
            }
            Pump(ssl, w.Tablet);
            Log("CLOSED " + code);
        }

        private void ServeTablet(SslStream ssl, string code) {
            Waiting w;
            lock (_waiting) {
                if (_waiting.TryGetValue(code, out w)) _waiting.Remove(code);
            }
            if (w == null) { Wire.WriteLine(ssl, "ERR 配对码无效"); Log("JOIN refused " + code); return; }
            w.Tablet = ssl;
            Wire.WriteLine(w.Host, "PAIRED");
            Wire.WriteLine(ssl, "PAIRED");
            Log("PAIRED " + code);
            w.Joined.Set();
            Pump(ssl, w.Host);
        }

        // 单向转发字节；任一方向结束即关闭两端
        private static void Pump(Stream from, Stream to) {
            byte[] buf = new byte[65536];
            try {
                int n;
                while ((n = from.Read(buf, 0, buf.Length)) > 0) { to.Write(buf, 0, n); to.Flush(); }
            } catch { }
            try { from.Close(); } catch { }
            try { to.Close(); } catch { }
        }

        private static void Close(Stream s, TcpClient tcp) {
            try { if (s != null) s.Close(); } catch { }
            try { tcp.Close(); } catch { }
        }

        private static void Log(string msg) {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + msg);
        }
    }

    // 行与帧：帧为 4 字节大端长度（类型 + 负载）、类型、负载
    public static class Wire {
        public static string ReadLine(Stream s) {
            MemoryStream ms = new MemoryStream();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n') if (b != '\r') ms.WriteByte((byte)b);
            if (b < 0 && ms.Length == 0) return null;
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static void WriteLine(Stream s, string line) {
            byte[] b = Encoding.UTF8.GetBytes(line + "\n");
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        public static byte[] ReadExact(Stream s, int count) {
            byte[] buf = new byte[count];
            int off = 0, n;
            while (off < count) {
                if ((n = s.Read(buf, off, count - off)) <= 0) return null;
                off += n;
            }
            return buf;
        }
    }
}
