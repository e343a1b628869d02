using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Tuoping {
    // 主窗口：未登录时显示登录面板，登录后显示配对码、采集设置、服务器、USB 模式等
    public class MainForm : Form {
        private static readonly Color C_BG = Color.FromArgb(255, 255, 255);
        private static readonly Color C_LINE = Color.FromArgb(230, 233, 239);
        private static readonly Color C_TEXT = Color.FromArgb(23, 26, 32);
        private static readonly Color C_MUTED = Color.FromArgb(125, 133, 150);
        private static readonly Color C_ACCENT = Color.FromArgb(47, 107, 255);
        private static readonly Color C_ERROR = Color.FromArgb(220, 53, 69);

        private readonly CaptureEngine _engine = new CaptureEngine();
        private RelayClient _relay;
        private UsbBridge _usb;
        private System.Windows.Forms.Timer _usbTimer;
        private bool _usbProbing;
        private bool _logShown;     // 状态行正显示 Log 的出错原因，随后的断开提示不覆盖它
        private AccountInfo _account;

        private Panel loginPanel, mainPanel;
        private TextBox txtUser, txtPass, txtServer;
        private Button btnLogin, btnRegister;
        private Label lblLoginError, lblAccount, lblCode, lblStatus, lblUsb;
        private ComboBox cmbMode, cmbMonitor, cmbWindow;
        private CheckBox chkUsb;

        public MainForm() {
            this.Text = "拓屏"; this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle; this.MaximizeBox = false;
            this.ClientSize = new Size(520, 600); this.BackColor = C_BG;
            this.Font = FontManager.Get(10, FontStyle.Regular);
            BuildLoginPanel();
            BuildMainPanel();
            _usbTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            _usbTimer.Tick += delegate { ProbeUsb(); };
            // 有缓存账号则跳过登录
            this.Load += delegate {
                AccountInfo cached = AccountStore.Load();
                if (cached == null) ShowLogin(); else ShowMain(cached);
            };
        }

        // ---------- 登录面板 ----------
        private void BuildLoginPanel() {
            loginPanel = new Panel { Dock = DockStyle.Fill, BackColor = C_BG, Visible = false };
            this.Controls.Add(loginPanel);
            loginPanel.Controls.Add(new Label { Text = "拓屏", ForeColor = C_TEXT, Font = FontManager.Get(22, FontStyle.Bold), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(0, 70), Size = new Size(520, 48) });
            loginPanel.Controls.Add(new Label { Text = "登录账号后即可把电脑屏幕投到平板", ForeColor = C_MUTED, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(0, 122), Size = new Size(520, 24) });
            Caption(loginPanel, "账号", 110, 184);
            txtUser = new TextBox { Location = new Point(110, 208), Size = new Size(300, 26) };
            loginPanel.Controls.Add(txtUser);
            Caption(loginPanel, "密码", 110, 248);
            txtPass = new TextBox { Location = new Point(110, 272), Size = new Size(300, 26), PasswordChar = '●' };
            loginPanel.Controls.Add(txtPass);
            btnLogin = MakeButton(loginPanel, "登录", 110, 322, 144, true);
            btnLogin.Click += delegate { DoAccount(false); };
            btnRegister = MakeButton(loginPanel, "注册", 266, 322, 144, false);
            btnRegister.Click += delegate { DoAccount(true); };
            lblLoginError = new Label { ForeColor = C_ERROR, AutoSize = false, Location = new Point(110, 372), Size = new Size(300, 44) };
            loginPanel.Controls.Add(lblLoginError);
        }

        private void DoAccount(bool register) {
            string user = txtUser.Text, pass = txtPass.Text;
            btnLogin.Enabled = btnRegister.Enabled = false;
            lblLoginError.ForeColor = C_MUTED;
            lblLoginError.Text = register ? "正在注册…" : "正在登录…";
            ThreadPool.QueueUserWorkItem(delegate {
                string error;
                AccountInfo info = register ? AccountApi.Register(user, pass, out error) : AccountApi.Login(user, pass, out error);
                Ui(delegate {
                    btnLogin.Enabled = btnRegister.Enabled = true;
                    if (info == null) {
                        lblLoginError.ForeColor = C_ERROR;
                        lblLoginError.Text = error;
                        return;
                    }
                    AccountStore.Save(info);
                    txtPass.Text = ""; lblLoginError.Text = "";
                    ShowMain(info);
                });
            });
        }

        private void ShowLogin() {
            mainPanel.Visible = false;
            loginPanel.Visible = true;
        }

        // ---------- 主面板 ----------
        private void BuildMainPanel() {
            mainPanel = new Panel { Dock = DockStyle.Fill, BackColor = C_BG, Visible = false };
            this.Controls.Add(mainPanel);
            lblAccount = new Label { ForeColor = C_TEXT, AutoSize = false, Location = new Point(20, 18), Size = new Size(340, 24) };
            mainPanel.Controls.Add(lblAccount);
            MakeButton(mainPanel, "切换账号", 390, 14, 110, false).Click += delegate { SwitchAccount(); };
            mainPanel.Controls.Add(new Panel { BackColor = C_LINE, Location = new Point(20, 52), Size = new Size(480, 1) });

            Caption(mainPanel, "配对码（在平板上输入）", 20, 62);
            lblCode = new Label { Text = "------", ForeColor = C_ACCENT, Font = FontManager.Get(34, FontStyle.Bold), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(20, 84), Size = new Size(480, 62) };
            mainPanel.Controls.Add(lblCode);
            lblStatus = new Label { Text = "正在连接服务器…", ForeColor = C_MUTED, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(20, 148), Size = new Size(480, 40) };
            mainPanel.Controls.Add(lblStatus);

            // 选项顺序与 MODE_MIRROR / MODE_MONITOR / MODE_WINDOW 的取值一致
            Caption(mainPanel, "模式", 20, 204);
            cmbMode = MakeCombo(110, 200, 180);
            cmbMode.Items.AddRange(new object[] { "画面镜像", "指定显示器", "指定窗口" });
            cmbMode.SelectedIndex = _engine.Mode;
            cmbMode.SelectedIndexChanged += delegate {
                _engine.Mode = cmbMode.SelectedIndex;
                if (_engine.Mode == CaptureEngine.MODE_WINDOW) RefreshWindows();
            };
            Caption(mainPanel, "显示器", 20, 240);
            cmbMonitor = MakeCombo(110, 236, 300);
            cmbMonitor.SelectedIndexChanged += delegate { _engine.MonitorIndex = Math.Max(0, cmbMonitor.SelectedIndex); };
            Caption(mainPanel, "窗口", 20, 276);
            cmbWindow = MakeCombo(110, 272, 300);
            cmbWindow.SelectedIndexChanged += delegate {
                WindowInfo w = cmbWindow.SelectedItem as WindowInfo;
                if (w == null) return;
                _engine.WindowTitle = w.Title;
                _engine.WindowHandle = w.Handle;
            };
            MakeButton(mainPanel, "刷新", 420, 271, 80, false).Click += delegate { RefreshWindows(); };

            Caption(mainPanel, "帧率", 20, 312);
            MakeNumber(110, 308, 1, 120, _engine.Fps, v => _engine.Fps = v);
            Caption(mainPanel, "画质", 270, 312);
            MakeNumber(360, 308, 10, 100, _engine.Quality, v => _engine.Quality = v);
            Caption(mainPanel, "最大宽度", 20, 348);
            MakeNumber(110, 344, 320, 7680, _engine.MaxWidth, v => _engine.MaxWidth = v);
            Caption(mainPanel, "码率 Mbps", 270, 348);
            MakeNumber(360, 344, 2, 100, _engine.TargetBitrateMbps, v => _engine.TargetBitrateMbps = v);
            CheckBox chkH264 = new CheckBox { Text = "H264 编码", Checked = _engine.UseH264, ForeColor = C_TEXT, Location = new Point(110, 378), Size = new Size(200, 26) };
            chkH264.CheckedChanged += delegate { _engine.UseH264 = chkH264.Checked; };
            mainPanel.Controls.Add(chkH264);

            mainPanel.Controls.Add(new Panel { BackColor = C_LINE, Location = new Point(20, 414), Size = new Size(480, 1) });
            Caption(mainPanel, "服务器", 20, 430);
            txtServer = new TextBox { Location = new Point(110, 426), Size = new Size(300, 26) };
            mainPanel.Controls.Add(txtServer);
            MakeButton(mainPanel, "保存", 420, 425, 80, false).Click += delegate { SaveServer(); };
            chkUsb = new CheckBox { Text = "USB 模式", ForeColor = C_TEXT, Location = new Point(20, 464), Size = new Size(90, 26) };
            chkUsb.CheckedChanged += delegate { if (chkUsb.Checked) StartUsb(); else StopUsb(); };
            mainPanel.Controls.Add(chkUsb);
            lblUsb = new Label { ForeColor = C_MUTED, AutoSize = false, Location = new Point(110, 468), Size = new Size(390, 44) };
            mainPanel.Controls.Add(lblUsb);

            MakeButton(mainPanel, "检查更新", 20, 540, 150, false).Click += delegate { UpdateChecker.Check(this); };
            MakeButton(mainPanel, "窗口移回主屏", 350, 540, 150, false).Click += delegate { MoveWindowsHome(); };
        }

        private void ShowMain(AccountInfo info) {
            _account = info;
            lblAccount.Text = "账号：" + info.Username;
            cmbMonitor.Items.Clear();
            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
                cmbMonitor.Items.Add("显示器 " + (i + 1) + "   (" + screens[i].Bounds.Width + "×" + screens[i].Bounds.Height + ")" + (screens[i].Primary ? " 主屏" : ""));
            cmbMonitor.SelectedIndex = Math.Min(_engine.MonitorIndex, screens.Length - 1);
            loginPanel.Visible = false;
            mainPanel.Visible = true;
            StartRelay();
        }

        private void SwitchAccount() {
            AccountStore.Clear();
            StopRelay();
            chkUsb.Checked = false;
            _account = null;
            lblCode.Text = "------";
            ShowLogin();
        }

        private void RefreshWindows() {
            cmbWindow.Items.Clear();
            foreach (WindowInfo w in CaptureEngine.GetOpenWindows()) cmbWindow.Items.Add(w);
            if (cmbWindow.Items.Count > 0) cmbWindow.SelectedIndex = 0;
        }

        private void MoveWindowsHome() {
            Screen[] screens = Screen.AllScreens;
            int idx = cmbMonitor.SelectedIndex;
            if (idx < 0 || idx >= screens.Length) idx = 0;
            WindowMover.MoveFrom(screens[idx].Bounds, Screen.PrimaryScreen.Bounds);
        }

        // ---------- 中继连接与推流 ----------
        private void StartRelay() {
            StopRelay();
            RelayClient relay = new RelayClient();
            string host = "", port = "";
            UpdateChecker.ReadServerSettings(ref host, ref port);
            int p;
            if (!string.IsNullOrEmpty(host)) relay.ServerHost = host;
            if (int.TryParse(port, out p)) relay.ServerPort = p;
            relay.AccountToken = _account.Token;
            relay.DeviceId = DeviceIdentity.GetId();
            relay.DeviceName = Environment.MachineName;
            relay.CodeReceived += code => Ui(delegate { lblCode.Text = code; lblStatus.Text = "请在平板上输入配对码"; _logShown = false; });
            relay.Paired += delegate {
                Ui(delegate { lblStatus.Text = "已配对，正在推送画面"; _logShown = false; });
                StartStreaming(relay);
            };
            relay.Disconnected += msg => Ui(delegate { lblCode.Text = "------"; if (!_logShown) lblStatus.Text = msg; });
            relay.Log += msg => Ui(delegate { lblStatus.Text = msg; _logShown = true; });
            relay.RouteChanged += route => Ui(delegate { lblStatus.Text = "已连接服务器（" + route + "），正在获取配对码…"; _logShown = false; });
            relay.FrameReceived += (type, payload) => Ui(delegate { lblStatus.Text = "收到平板消息：类型 " + type + "，" + payload.Length + " 字节"; });
            txtServer.Text = relay.ServerHost + ":" + relay.ServerPort;
            _relay = relay;
            relay.Start();
        }

        private void StopRelay() {
            if (_relay == null) return;
            _relay.Stop();
            _relay = null;
        }

        // 配对期间按帧率循环采集并发送，断开后自行结束
        private void StartStreaming(RelayClient relay) {
            Thread t = new Thread(() => {
                while (relay.IsPaired) {
                    Stopwatch sw = Stopwatch.StartNew();
                    CapturedFrame frame = null;
                    try { frame = _engine.Capture(); } catch { }
                    if (frame != null) relay.SendFrame(1, frame.Jpeg);
                    int wait = 1000 / Math.Max(1, _engine.Fps) - (int)sw.ElapsedMilliseconds;
                    Thread.Sleep(Math.Max(1, wait));
                }
            });
            t.IsBackground = true; t.Name = "TuopingStream";
            t.Start();
        }

        private void SaveServer() {
            string[] parts = txtServer.Text.Trim().Split(':');
            int port;
            if (parts[0].Length == 0) return;
            if (parts.Length < 2 || !int.TryParse(parts[1], out port)) port = 443;
            UpdateChecker.WriteServerSettings(parts[0], port);
            UpdateChecker.MarkServerManual();
            if (_usb != null) { _usb.UpstreamHost = parts[0]; _usb.UpstreamPort = port; }
            StartRelay();
        }

        // ---------- USB 模式 ----------
        private void StartUsb() {
            UsbBridge usb = new UsbBridge { UpstreamHost = _relay.ServerHost, UpstreamPort = _relay.ServerPort };
            _usb = usb;
            lblUsb.Text = "正在开启 USB 通道…";
            ThreadPool.QueueUserWorkItem(delegate {
                usb.Start();
                Ui(delegate { if (_usb == usb) lblUsb.Text = usb.AdbStatus; });
            });
            _usbTimer.Start();
        }

        private void StopUsb() {
            _usbTimer.Stop();
            if (_usb != null) { _usb.Stop(); _usb = null; }
            lblUsb.Text = "";
        }

        private void ProbeUsb() {
            UsbBridge usb = _usb;
            if (usb == null || _usbProbing) return;
            _usbProbing = true;
            ThreadPool.QueueUserWorkItem(delegate {
                string state = usb.ProbeDeviceState();
                if (state == "ok") usb.EnsureReverse();
                string text = state == "ok" ? "设备已连接" : state == "unauthorized" ? "设备未授权，请在平板上允许 USB 调试" : state == "none" ? "未检测到 USB 设备" : "未找到 adb";
                Ui(delegate {
                    _usbProbing = false;
                    if (_usb == usb) lblUsb.Text = text + " · " + usb.AdbStatus;
                });
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            StopRelay();
            StopUsb();
            base.OnFormClosing(e);
        }

        // ---------- 辅助 ----------
        private void Ui(Action a) {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { }
        }

        private void Caption(Panel parent, string text, int x, int y) {
            parent.Controls.Add(new Label { Text = text, ForeColor = C_MUTED, AutoSize = true, Location = new Point(x, y) });
        }

        private Button MakeButton(Panel parent, string text, int x, int y, int w, bool primary) {
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 32), FlatStyle = FlatStyle.Flat, BackColor = primary ? C_ACCENT : C_BG, ForeColor = primary ? Color.White : C_TEXT };
            b.FlatAppearance.BorderColor = primary ? C_ACCENT : C_LINE;
            parent.Controls.Add(b);
            return b;
        }

        private ComboBox MakeCombo(int x, int y, int w) {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(x, y), Size = new Size(w, 26) };
            mainPanel.Controls.Add(c);
            return c;
        }

        private void MakeNumber(int x, int y, int min, int max, int value, Action<int> changed) {
            NumericUpDown n = new NumericUpDown { Minimum = min, Maximum = max, Value = value, Location = new Point(x, y), Size = new Size(100, 26) };
            n.ValueChanged += delegate { changed((int)n.Value); };
            mainPanel.Controls.Add(n);
        }
    }
}
