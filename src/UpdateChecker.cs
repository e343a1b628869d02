/*
 * Asks a version endpoint on a thread-pool thread whether a newer build exists and tells the user.
 * If the user agrees, it downloads a zip, extracts it, and hands installation to a PowerShell
 * script before exiting the app. The same response may carry a server list; TryPickFastestServer
 * times a TCP connect to each server and stores the quickest in server.txt under the user's
 * application data folder, unless a server.manual marker sits beside it. UI work is sent back to
 * the owner form with BeginInvoke when its handle exists. UpdateProgressForm shows download
 * progress and accepts updates from any thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Tuoping {
    public static class UpdateChecker {
        /// <summary>
        /// Sent in the version query and compared with the server's version by plain string
        /// inequality, so any different string, older or newer, counts as an update.
        /// </summary>
        public const string CurrentVersion = "1.4.12";
        /// <summary>
        /// Returns at once; the request, parsing and server probing all run on a pool thread, and
        /// any exception there becomes a warning message box.
        /// </summary>
        public static void Check(IWin32Window owner) {
            ThreadPool.QueueUserWorkItem(delegate {
                var form = owner as Form;
                try {
                    // Sets TLS 1.2 on the process-wide ServicePointManager, so it also applies to
                    // later web requests in the app; failure to set it is ignored.
                    try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { }
                    var req = (HttpWebRequest)WebRequest.Create("https://relay.example/api/version?platform=win&version=" + CurrentVersion);
                    req.Timeout = 12000; req.ReadWriteTimeout = 12000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var st = new StreamReader(resp.GetResponseStream(), System.Text.Encoding.UTF8)) {
                        // The body is a JSON object; missing keys fall back to an empty version, a
                        // default download page and no notes.
                        var js = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(st.ReadToEnd());
                        object v, u, n;
                        string ver = js.TryGetValue("version", out v) ? Convert.ToString(v) : "";
                        string url = js.TryGetValue("url", out u) ? Convert.ToString(u) : "https://relay.example/download/win";
                        string notes = js.TryGetValue("notes", out n) ? Convert.ToString(n) : "";
                        // 自动择优：从线路列表挑选 TCP 握手延迟最低的可用线路，持久化写入 server.txt
                        TryPickFastestServer(js);
                        // An empty version skips the prompt and reports the current version as up
                        // to date.
                        if (!string.IsNullOrEmpty(ver) && ver != CurrentVersion) {
                            Action a = () => {
                                var dr = MessageBox.Show(owner, "发现新版本 " + ver + "\n\n" + notes + "\n\n是否立即下载并自动更新？", "拓屏更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                                if (dr == DialogResult.Yes && form != null) {
                                    var progress = new UpdateProgressForm(ver);
                                    progress.Show(form);
                                    // When the form has a handle, this lambda runs on the UI
                                    // thread, so the blocking download moves to its own background
                                    // thread to keep the UI responsive; without a form nothing is
                                    // downloaded.
                                    var t = new Thread(() => DownloadAndInstall(form, progress, ver, url));
                                    t.IsBackground = true;
                                    t.Start();
                                }
                            };
                            // Without a created handle the action runs directly on the pool
                            // thread, so the message box is shown from there.
                            if (form != null && form.IsHandleCreated) form.BeginInvoke(a); else a();
                        } else {
                            Action ok = () => MessageBox.Show(owner, "当前已是最新版本 " + CurrentVersion, "拓屏更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            if (form != null && form.IsHandleCreated) form.BeginInvoke(ok); else ok();
                        }
                    }
                } catch (Exception ex) {
                    Action fail = () => MessageBox.Show(owner, "检查更新失败：" + ex.Message, "拓屏更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    if (form != null && form.IsHandleCreated) form.BeginInvoke(fail); else fail();
                }
            });
        }

        // 从线路列表中挑选 TCP 握手延迟最低的可用线路并持久化
        private static void TryPickFastestServer(Dictionary<string, object> d) {
            try {
                object list;
                if (!d.TryGetValue("servers", out list)) return;
                // JavaScriptSerializer turns JSON arrays into object arrays and JSON objects into
                // Dictionary<string, object>, which is why these casts match.
                var items = list as System.Collections.IEnumerable;
                if (items == null) return;
                if (ReadServerManual()) return; // 用户已手动指定服务器时，尊重手动选择，不自动择优
                // Each entry needs a host plus a p or port value; an unparsable port becomes 443.
                // Entries that are not objects or lack these keys are skipped.
                var cands = new List<KeyValuePair<string, int>>();
                foreach (var item in items) {
                    var m = item as Dictionary<string, object>;
                    if (m == null) continue;
                    object host, pObj;
                    if (m.TryGetValue("host", out host) && (m.TryGetValue("p", out pObj) || m.TryGetValue("port", out pObj))) {
                        int p; if (!int.TryParse(Convert.ToString(pObj), out p)) p = 443;
                        cands.Add(new KeyValuePair<string, int>(Convert.ToString(host), p));
                    }
                }
                if (cands.Count == 0) return;
                string bestHost = null; int bestPort = 0; long bestMs = long.MaxValue;
                // Candidates are probed one after another, each for up to 3 s, and the lowest
                // non-negative time wins; ties keep the earlier entry. For times 80, -1 and 45,
                // the third server is picked.
                foreach (var c in cands) {
                    long ms = ProbeTcp(c.Key, c.Value);
                    if (ms >= 0 && ms < bestMs) { bestMs = ms; bestHost = c.Key; bestPort = c.Value; }
                }
                // If no candidate connected, the stored setting is left unchanged.
                if (bestHost == null) return;
                // 若不是当前线路就持久化（下次启动自动用延迟最低线路）
                string curHost = ""; string curPort = "";
                // Ports are compared as text because the stored value is read back as a string; a
                // missing or unreadable file leaves both empty, so any winner is written.
                ReadServerSettings(ref curHost, ref curPort);
                if (bestHost != curHost || bestPort.ToString() != curPort) {
                    WriteServerSettings(bestHost, bestPort);
                    Dbg("Auto picked fastest server " + bestHost + ":" + bestPort + " (" + bestMs + " ms)");
                }
            } catch { }
        }

        // 测量 TCP 3WHS 握手延迟（ms）；无法建立连接则返回 -1
        private static long ProbeTcp(string host, int port) {
            // The timing starts before BeginConnect resolves the host name, so it includes DNS
            // lookup as well as the handshake; a 3 s timeout or any connect error gives -1.
            try {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                using (var c = new System.Net.Sockets.TcpClient()) {
                    var ar = c.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(3000)) return -1;
                    c.EndConnect(ar);
                    return sw.ElapsedMilliseconds;
                }
            } catch {
                return -1;
            }
        }

        // ---------- 服务器配置持久化（存于用户目录）----------
        public static string SettingsPath() {
            // The settings folder is Tuoping under the roaming application data directory; the
            // server.manual marker lives beside server.txt.
            string data = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return System.IO.Path.Combine(data, "Tuoping", "server.txt");
        }
        /// <summary>
        /// Splits on the first colon only; the ref arguments keep their incoming values when the
        /// file is missing or unreadable.
        /// </summary>
        public static void ReadServerSettings(ref string host, ref string port) {
            try {
                string raw = System.IO.File.ReadAllText(SettingsPath());
                var parts = raw.Split(new[] { ':' }, 2);
                host = parts.Length > 0 ? parts[0] : "";
                port = parts.Length > 1 ? parts[1] : "";
            } catch { }
        }
        /// <summary>
        /// Stores the value as host:port, creating the folder first because it may not exist yet;
        /// errors are ignored.
        /// </summary>
        public static void WriteServerSettings(string host, int port) {
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsPath()));
                System.IO.File.WriteAllText(SettingsPath(), host + ":" + port);
            } catch { }
        }
        // 用户是否手动指定过服务器（手动指定后不再自动择优，也防止覆盖自定义服务器）
        public static bool ReadServerManual() {
            try { return System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SettingsPath()), "server.manual")); } catch { return false; }
        }
        /// <summary>
        /// Only the marker's existence matters to ReadServerManual; its content is never read.
        /// </summary>
        public static void MarkServerManual() {
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsPath()));
                System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SettingsPath()), "server.manual"), "1");
            } catch { }
        }
        /// <summary>
        /// Writes to the same temp log as RelayClient, tagged UPD so the two sources can be told
        /// apart.
        /// </summary>
        private static void Dbg(string msg) { try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tuoping-host.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " UPD " + msg + "\r\n"); } catch { } }

        private static void DownloadAndInstall(Form owner, UpdateProgressForm progress, string version, string url) {
            string tmp = Path.Combine(Path.GetTempPath(), "TuopingUpdate");
            string zip = Path.Combine(tmp, "update.zip");
            string extractDir = Path.Combine(tmp, "new");
            try {
                // The working folder is wiped and recreated on each attempt so leftovers from an
                // earlier run cannot mix in; ExtractToDirectory also throws if target files
                // already exist.
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.CreateDirectory(tmp); Directory.CreateDirectory(extractDir);

                progress.UpdateProgress(0, "正在连接下载服务器…");
                var webReq = (HttpWebRequest)WebRequest.Create(url);
                webReq.Timeout = 30000; webReq.ReadWriteTimeout = 30000;
                using (var resp = (HttpWebResponse)webReq.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var fs = new FileStream(zip, FileMode.Create, FileAccess.Write, FileShare.None)) {
                    long contentLength = resp.ContentLength;
                    long downloaded = 0; byte[] buf = new byte[64 * 1024]; int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0) {
                        fs.Write(buf, 0, n);
                        downloaded += n;
                        // The percentage is computed in long before the cast, e.g. 3 MB of 12 MB
                        // gives 25; without a Content-Length it stays 0 and only the MB count
                        // grows.
                        int pct = contentLength > 0 ? (int)(downloaded * 100 / contentLength) : 0;
                        progress.UpdateProgress(pct, "正在下载更新包 " + (downloaded / 1048576) + " MB" + (contentLength > 0 ? " / " + (contentLength / 1048576) + " MB" : ""));
                    }
                }
                progress.UpdateProgress(100, "下载完成，正在解压…");
                ZipFile.ExtractToDirectory(zip, extractDir);
                // 更新包顶层可能包含单个目录，取该目录或根
                string srcRoot = extractDir;
                // Accepts the executable either at the archive root or one directory down, taking
                // the first subdirectory that contains it.
                foreach (var sub in Directory.GetDirectories(extractDir))
                    if (File.Exists(Path.Combine(sub, "拓屏.exe"))) { srcRoot = sub; break; }
                if (!File.Exists(Path.Combine(srcRoot, "拓屏.exe"))) throw new IOException("更新包内没有找到主程序");

                string appDir = Application.StartupPath;
                string script = Path.Combine(tmp, "apply-update.ps1");
                // The running executable cannot be overwritten in place, so the script waits,
                // force-stops remaining instances by process name, copies the new files over the
                // application folder, relaunches, and deletes itself. Single quotes in paths are
                // doubled, which is PowerShell's escape inside single-quoted strings.
                string ps = "Start-Sleep -Seconds 2\r\n" +
                            "Get-Process -Name '拓屏' -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue\r\n" +
                            "Start-Sleep -Milliseconds 800\r\n" +
                            "Copy-Item -Path '" + srcRoot.Replace("'", "''") + "\\*' -Destination '" + appDir.Replace("'", "''") + "' -Recurse -Force\r\n" +
                            "Start-Process -FilePath '" + Path.Combine(appDir, "拓屏.exe").Replace("'", "''") + "'\r\n" +
                            "Remove-Item -LiteralPath $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue\r\n";
                // Written with a BOM so Windows PowerShell reads the non-ASCII program name as
                // UTF-8 rather than the system code page.
                File.WriteAllText(script, ps, new UTF8Encoding(true));
                progress.UpdateProgress(100, "正在重启并应用更新…");
                var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"") {
                    UseShellExecute = false, CreateNoWindow = true
                };
                System.Diagnostics.Process.Start(psi);
                // The short pause lets PowerShell start before Application.Exit is queued on the
                // UI thread; the script's own 2 s sleep covers the rest of the shutdown.
                Thread.Sleep(600);
                if (owner != null && owner.IsHandleCreated) owner.BeginInvoke(new Action(() => Application.Exit()));
            } catch (Exception ex) {
                // On failure the progress form shows the error, and it is closed only after the
                // user dismisses the message box.
                progress.UpdateProgress(0, "更新失败：" + ex.Message);
                if (owner != null && owner.IsHandleCreated) owner.BeginInvoke(new Action(() => {
                    MessageBox.Show(owner, "自动更新失败：" + ex.Message + "\n\n可手动到 https://relay.example/download/win 下载最新版。", "拓屏更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    progress.Close();
                }));
            }
        }
    }

    // 无边框下载进度窗
    public class UpdateProgressForm : Form {
        private static readonly Color C_BG = Color.FromArgb(255, 255, 255);
        private static readonly Color C_CARD = Color.FromArgb(255, 255, 255);
        private static readonly Color C_LINE = Color.FromArgb(230, 233, 239);
        private static readonly Color C_TEXT = Color.FromArgb(23, 26, 32);
        private static readonly Color C_MUTED = Color.FromArgb(125, 133, 150);
        private static readonly Color C_ACCENT = Color.FromArgb(47, 107, 255);
        private Label lblTitle, lblStatus, lblPercent;
        private Panel barTrack, barFill;
        public UpdateProgressForm(string newVersion) {
            this.Text = "拓屏更新"; this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen; this.Size = new Size(420, 180);
            this.BackColor = C_BG; this.ControlBox = false; this.MaximizeBox = false; this.MinimizeBox = false; this.ShowInTaskbar = true;
            // A 1-pixel padding on the border panel, with the inner panel filling it, draws a thin
            // outline around the borderless window.
            var border = new Panel { Dock = DockStyle.Fill, BackColor = C_LINE, Padding = new Padding(1) };
            var inner = new Panel { Dock = DockStyle.Fill, BackColor = C_BG }; border.Controls.Add(inner); this.Controls.Add(border);
            lblTitle = new Label { Text = "正在下载新版本 " + newVersion, ForeColor = C_TEXT, Font = FontManager.Get(14, FontStyle.Bold), AutoSize = false, Location = new Point(28, 26), Size = new Size(360, 28) };
            inner.Controls.Add(lblTitle);
            lblStatus = new Label { Text = "正在连接服务器…", ForeColor = C_MUTED, Font = FontManager.Get(10, FontStyle.Regular), AutoSize = false, Location = new Point(28, 60), Size = new Size(360, 20) };
            inner.Controls.Add(lblStatus);
            barTrack = new Panel { Location = new Point(28, 96), Size = new Size(364, 10), BackColor = Color.FromArgb(238, 241, 246) };
            inner.Controls.Add(barTrack);
            // The fill sits inside the 364-pixel track and only its width changes to show
            // progress.
            barFill = new Panel { Location = new Point(0, 0), Size = new Size(0, 10), BackColor = C_ACCENT };
            barTrack.Controls.Add(barFill);
            lblPercent = new Label { Text = "0%", ForeColor = C_MUTED, Font = FontManager.Get(9, FontStyle.Regular), AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Location = new Point(28, 114), Size = new Size(364, 20) };
            inner.Controls.Add(lblPercent);
        }
        /// <summary>
        /// Callable from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// returns, ignoring errors such as a closed form. The percentage is clamped to 0–100 and
        /// scaled to the track, e.g. 25 gives a 91-pixel fill; a null status leaves the text
        /// unchanged.
        /// </summary>
        public void UpdateProgress(int percent, string status) {
            if (this.InvokeRequired) {
                try {
                    Action a = delegate { UpdateProgress(percent, status); };
                    this.BeginInvoke(a);
                } catch { }
                return;
            }
            percent = Math.Max(0, Math.Min(100, percent));
            barFill.Size = new Size((int)(364.0 * percent / 100.0), 10);
            lblPercent.Text = percent + "%";
            if (status != null) lblStatus.Text = status;
        }
    }
}
