/*
 * Keeps a host-side TLS connection to a relay server alive on one background thread, pairs it with
 * a peer, and then receives length-prefixed, typed frames. Start launches Loop, which calls
 * ConnectAndServe again and again until Stop clears Running. Each session runs in a fixed order:
 * TCP connect, TLS handshake, a HOST line, a CODE reply raised through CodeReceived, a blocking
 * wait for PAIRED, then a frame loop feeding FrameReceived. SendFrame is called from other
 * threads, shares _ssl and _tcp with the loop thread, and serializes its writes through _sendLock.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;

namespace Tuoping {
    public class RelayClient : IDisposable {
        private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "tuoping-host.log");

        /// <summary>
        /// Appends a timestamped line to a log file in the temp folder; any I/O failure is
        /// swallowed so logging never interrupts the caller.
        /// </summary>
        private static void Dbg(string msg) {
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\r\n"); } catch { }
        }

        /// <summary>
        /// These settings are plain fields that ConnectAndServe reads at each connect attempt, so a
        /// change takes effect on the next reconnect.
        /// </summary>
        public string ServerHost = "relay.example";
        public int ServerPort = 443;
        public string AccountToken = "";
        public string DeviceId = "";
        public string DeviceName = "";
        public string LanHints = "";
        public bool AutoRoute = true;
        public string CurrentRoute = "";
        /// <summary>
        /// Both flags are volatile because one thread writes them (Stop or the loop thread) while
        /// the loop thread and SendFrame callers poll them.
        /// </summary>
        public volatile bool IsPaired;
        public volatile bool Running;

        private readonly object _sendLock = new object();
        public event Action<string> CodeReceived;
        public event Action Paired;
        public event Action<string> Disconnected;
        public event Action<byte, byte[]> FrameReceived;
        public event Action<string> Log;
        public event Action<string> RouteChanged;

        private Thread _thread;
        private TcpClient _tcp;
        private SslStream _ssl;

        /// <summary>
        /// Repeated calls are ignored while Running is set; the thread is a background thread, so
        /// it does not keep the process alive on exit.
        /// </summary>
        public void Start() {
            if (Running) return;
            Running = true;
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Name = "TuopingRelay";
            _thread.Start();
        }

        private void Loop() {
            Dbg("Loop start host=" + ServerHost + ":" + ServerPort);
            while (Running) {
                try {
                    ConnectAndServe();
                } catch (Exception ex) {
                    Dbg("Connect exception: " + ex);
                    if (Running) RaiseLog("连接服务器失败：" + ex.Message);
                }
                // Reached after every session end, whether normal or failed; pairing is cleared
                // first so SendFrame stops writing before the streams are closed.
                IsPaired = false;
                SafeClose();
                if (!Running) return;
                // 断开后不退出循环，稍候自动重连。
                try { Disconnected("连接已断开，正在重新配对…"); } catch { }
                // Waits 25 × 100 ms = 2.5 s before reconnecting, in short steps so a Stop is
                // noticed within about 100 ms.
                for (int i = 0; i < 25 && Running; i++) Thread.Sleep(100);
            }
        }

        private void ConnectAndServe() {
            _tcp = null;
            string route = "wan";

            // 始终经 WAN 连接服务器。
            Dbg("Tcp connect server...");
            // TryOpen returns null on a 15 s timeout or any connect error; that is turned into an
            // exception so Loop logs it and retries.
            _tcp = TryOpen(ServerHost, ServerPort, 15000);
            if (_tcp == null) throw new IOException("连接服务器失败");
            CurrentRoute = route;
            try { RouteChanged(route); } catch { }
            Dbg("Tcp connected route=" + route);

            _tcp.NoDelay = true;
            _ssl = new SslStream(_tcp.GetStream(), false);
            // A literal IP address is swapped for a fixed name because the TLS target name is used
            // for SNI and certificate name matching; revocation checking is off.
            string sni = IsIpAddress(ServerHost) ? "relay.example" : ServerHost;
            _ssl.AuthenticateAsClient(sni, null, SslProtocols.Tls12, false);
            Dbg("TLS ok " + _ssl.SslProtocol + " server=" + sni);

            // The 30 s read timeout covers the wait for CODE only; it is lifted below because
            // PAIRED arrives only when a peer joins, which may take any time.
            _ssl.ReadTimeout = 30000;
            _ssl.WriteTimeout = 15000;

            // Without both a token and a device id the bare HOST line is sent; otherwise the
            // device name is Base64-encoded so spaces in it cannot split the space-separated
            // command.
            string hostCmd = "HOST\n";
            // 携带账户 token + 设备 id
            if (!string.IsNullOrEmpty(AccountToken) && !string.IsNullOrEmpty(DeviceId)) {
                string nm = Convert.ToBase64String(Encoding.UTF8.GetBytes(DeviceName ?? "Windows 电脑"));
                hostCmd = "HOST " + AccountToken + " " + DeviceId + " " + nm + "\n";
            }
            WriteRaw(hostCmd);

            string line = ReadLine();
            if (line == null) throw new IOException("服务器无响应");
            if (line.StartsWith("ERR ")) throw new IOException(line.Substring(4));
            if (!line.StartsWith("CODE ")) throw new IOException("服务器返回异常：" + line);
            string code = line.Substring(5).Trim();
            Dbg("Got code");
            try { CodeReceived(code); } catch { }

            _ssl.ReadTimeout = Timeout.Infinite; // wait for peer
            Dbg("Waiting PAIRED...");

            line = ReadLine();
            Dbg("PAIRED line: " + (line == null ? "<null>" : line));
            if (line == null) throw new IOException("等待配对时连接中断");
            if (line.StartsWith("ERR ")) throw new IOException(line.Substring(4));
            if (line != "PAIRED") throw new IOException("配对失败：" + line);

            IsPaired = true;
            try { Paired(); } catch { }

            // The first byte of each frame is its type and the rest is copied out as the payload;
            // ReadFrame rejects lengths below 1, so frame[0] always exists. A null frame means the
            // stream ended and closes the session.
            while (Running && IsPaired) {
                byte[] frame = ReadFrame();
                if (frame == null) return;
                byte type = frame[0];
                byte[] payload = new byte[frame.Length - 1];
                Buffer.BlockCopy(frame, 1, payload, 0, payload.Length);
                try { FrameReceived(type, payload); } catch { }
            }
        }

        /// <summary>
        /// Waits on the async connect handle for up to timeoutMs; on timeout or error the client is
        /// closed and null returned instead of throwing.
        /// </summary>
        private TcpClient TryOpen(string host, int port, int timeoutMs) {
            TcpClient c = new TcpClient();
            try {
                c.NoDelay = true;
                var ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) { c.Close(); return null; }
                c.EndConnect(ar);
                return c;
            } catch {
                try { c.Close(); } catch { }
                return null;
            }
        }

        private static bool IsIpAddress(string s) {
            IPAddress ip;
            return !string.IsNullOrEmpty(s) && IPAddress.TryParse(s, out ip);
        }

        // -------- 换行协议（用于配对）--------

        private string ReadLine() {
            // Reads one byte at a time so nothing past the newline is taken from the TLS stream
            // before binary frames begin. CR is dropped, LF ends the line, and more than 4096
            // bytes throws. At end of stream a partial line is still returned; null comes only
            // when nothing was read.
            MemoryStream ms = new MemoryStream();
            while (Running) {
                int b = _ssl.ReadByte();
                if (b < 0) {
                    if (ms.Length > 0) return Encoding.UTF8.GetString(ms.ToArray());
                    return null;
                }
                if (b == '\n') break;
                if (b == '\r') continue;
                ms.WriteByte((byte)b);
                if (ms.Length > 4096) throw new IOException("协议行过长");
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private byte[] ReadFrame() {
            byte[] hdr = ReadExact(4);
            if (hdr == null) return null;
            // The 4-byte header is a big-endian length covering the type byte plus payload, e.g.
            // 00 00 01 00 gives 256; it must lie between 1 and 32 MiB.
            int len = (hdr[0] << 24) | (hdr[1] << 16) | (hdr[2] << 8) | hdr[3];
            if (len < 1 || len > 32 * 1024 * 1024) throw new IOException("帧长度异常：" + len);
            return ReadExact(len);
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; if the stream ends partway it
        /// returns null and the partial data is discarded.
        /// </summary>
        private byte[] ReadExact(int count) {
            byte[] buf = new byte[count];
            int off = 0;
            while (off < count) {
                int n = _ssl.Read(buf, off, count - off);
                if (n <= 0) return null;
                off += n;
            }
            return buf;
        }

        private void WriteRaw(string s) {
            byte[] b = Encoding.UTF8.GetBytes(s);
            _ssl.Write(b, 0, b.Length);
            _ssl.Flush();
        }

        // -------- 帧发送 --------
        public void SendFrame(byte type, byte[] payload) {
            // Checked once without the lock as a quick exit, then again inside it, because Loop
            // may clear IsPaired and close _ssl in between.
            if (!IsPaired) return;
            byte[] data;
            lock (_sendLock) {
                // Any write error is swallowed, so a failed send only drops this frame and the
                // caller is not told.
                try {
                    if (_ssl == null || !IsPaired) return;
                    // 视频帧：套接字可读数据积压超过 1.5MB 时丢弃本帧
                    if (type == 1 && _tcp != null && _tcp.Available > (1536 * 1024)) return;
                    data = Proto.Pack(type, payload);
                    _ssl.Write(data, 0, data.Length);
                    _ssl.Flush();
                } catch { }
            }
        }
        public void SendJson(byte type, string json) {
            SendFrame(type, Encoding.UTF8.GetBytes(json ?? ""));
        }

        /// <summary>
        /// Flags are cleared before closing the streams, so the loop thread, unblocked by the
        /// close, exits instead of reconnecting. The join is skipped when Stop runs on the loop
        /// thread itself, such as from an event handler, and is capped at 1.5 s.
        /// </summary>
        public void Stop() {
            Running = false;
            IsPaired = false;
            SafeClose();
            try { if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(1500); } catch { }
            _thread = null;
        }
        /// <summary>
        /// Loop and Stop can both call this; each close is guarded and the fields are nulled, so a
        /// second call does nothing.
        /// </summary>
        private void SafeClose() {
            try { if (_ssl != null) _ssl.Close(); } catch { }
            try { if (_tcp != null) _tcp.Close(); } catch { }
            _ssl = null; _tcp = null;
        }
        private void RaiseLog(string msg) { try { Log(msg); } catch { } }
        public void Dispose() { Stop(); }
    }
}
