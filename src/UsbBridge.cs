/*
 * Runs a loopback TCP listener and relays each accepted connection to a configured upstream host
 * and port, so a device that reaches this port over a USB cable ends up talking to the upstream
 * server. Start opens the listener, starts the accept thread, and then asks hdc or adb to map the
 * same port number on the device back to this machine. EnsureReverse repeats that mapping later.
 * Each connection gets its own thread, which pumps both directions through Copy until both sides
 * end. Tool lookup and process execution are shared helpers, and every outcome is reported as text
 * in AdbStatus rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tuoping {
  // USB 模式：本机监听 127.0.0.1:{LocalPort} 并转发到上游服务器，
  // 通过 adb reverse 或 HDC rport 让数据线连接的设备访问该端口。
  public class UsbBridge : IDisposable {
    public string UpstreamHost = "relay.example";
    public int UpstreamPort = 443;
    public int LocalPort = 17701;
    /// <summary>
    /// Holds the latest human-readable outcome of Start or of a port-mapping attempt, and is
    /// overwritten each time.
    /// </summary>
    public string AdbStatus = "";

    private TcpListener _listener;
    private Thread _acceptThread;
    /// <summary>
    /// The accept thread reads this while Start and Stop write it from another thread, which is why
    /// it is volatile.
    /// </summary>
    private volatile bool _running;

    public bool IsRunning { get { return _running; } }

    /// <summary>
    /// Re-applies the device port mapping only while the listener is running. If that throws, the
    /// previous AdbStatus stays as it was.
    /// </summary>
    public void EnsureReverse() {
      if (!_running) return;
      try { AdbStatus = SetupAdbReverse(); } catch { }
    }

    /// <summary>
    /// Returns one of four codes. It gives "ok" if any adb devices line ends in the device state,
    /// otherwise "unauthorized" if a line mentions it, otherwise "none". It gives "error" when adb
    /// is not found or parsing throws. A ready device wins, so one ready and one unauthorized
    /// device together still give "ok".
    /// </summary>
    public string ProbeDeviceState() {
      try {
        string adb = FindAdb();
        if (adb == null) return "error";
        string output = Run(adb, "devices");
        bool unauthorized = false, found = false;
        foreach (string line in output.Split('\n')) {
          string l = line.Trim();
          if (l.Length == 0 || l.StartsWith("List of")) continue;
          if (l.EndsWith("\tdevice") || l.EndsWith(" device")) found = true;
          else if (l.ToLower().Contains("unauthorized")) unauthorized = true;
        }
        if (found) return "ok";
        if (unauthorized) return "unauthorized";
        return "none";
      } catch { return "error"; }
    }

    public bool Start() {
      try {
        _listener = new TcpListener(IPAddress.Loopback, LocalPort);
        // Throws if the port is already bound; the catch then reports false with the message.
        _listener.Start();
        _running = true;
        _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "TuopingUsbBridge" };
        _acceptThread.Start();
        // The mapping runs only after the listener is live. A mapping failure does not make Start
        // return false and shows only in the status text.
        AdbStatus = SetupAdbReverse();
        return true;
      } catch (Exception ex) {
        AdbStatus = "USB 通道启动失败：" + ex.Message;
        return false;
      }
    }

    private void AcceptLoop() {
      while (_running) {
        try {
          // Stop closes the listener, which makes this call throw, and the catch then sees
          // _running false and leaves the loop. Other accept errors are swallowed and the loop
          // continues.
          TcpClient client = _listener.AcceptTcpClient();
          Thread t = new Thread(() => Pipe(client)) { IsBackground = true };
          t.Start();
        } catch { if (!_running) break; }
      }
    }

    private void Pipe(TcpClient client) {
      TcpClient upstream = null;
      try {
        client.NoDelay = true;
        upstream = new TcpClient();
        upstream.NoDelay = true;
        // If the upstream connect fails, control drops to finally and the local client is closed,
        // so the device sees its connection end.
        upstream.Connect(UpstreamHost, UpstreamPort);
        NetworkStream a = client.GetStream();
        NetworkStream b = upstream.GetStream();
        // When one direction ends, its end of stream is passed on by shutting down the sending
        // side of the other socket, so the far peer can finish the other direction.
        Thread t1 = new Thread(() => { Copy(a, b); try { upstream.Client.Shutdown(SocketShutdown.Send); } catch { } }) { IsBackground = true };
        Thread t2 = new Thread(() => { Copy(b, a); try { client.Client.Shutdown(SocketShutdown.Send); } catch { } }) { IsBackground = true };
        t1.Start(); t2.Start();
        // Blocks this per-connection thread until both directions finish, and only then are both
        // sockets closed.
        t1.Join(); t2.Join();
      } catch { }
      finally {
        try { client.Close(); } catch { }
        try { if (upstream != null) upstream.Close(); } catch { }
      }
    }

    private static void Copy(NetworkStream from, NetworkStream to) {
      byte[] buf = new byte[64 * 1024];
      try {
        while (true) {
          int n = from.Read(buf, 0, buf.Length);
          // A zero-byte read means end of stream and ends this direction. Exceptions on either
          // stream also end it silently.
          if (n <= 0) break;
          to.Write(buf, 0, n);
          // Flushes every chunk so that small interactive messages are passed on at once.
          to.Flush();
        }
      } catch { }
    }

    /// <summary>
    /// Tries hdc first. It stops with a message if a target is unauthorized, and it succeeds if any
    /// target text exists and the rport output lacks "error". Otherwise it falls through to adb,
    /// reverses the port for each ready serial, and reports how many succeeded, which can be 0 even
    /// when serials were found.
    /// </summary>
    private string SetupAdbReverse() {
      string hdc = FindHdc();
      if (hdc != null) {
        try {
          string targets = Run(hdc, "list targets -v");
          if (targets.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
            return "HDC 设备未授权：请在平板弹出窗口点「允许」后重试";
          if (targets.Trim().Length > 0) {
            string r = Run(hdc, "rport tcp:" + LocalPort + " tcp:" + LocalPort);
            // Run reports a failed launch as text starting with "ERROR", so this lowercase check
            // also treats a launch failure as a failed mapping and moves on to adb.
            if (!r.ToLower().Contains("error"))
              return "USB 通道已开启（HDC 数据线设备）";
          }
        } catch { }
      }

      string adb = FindAdb();
      if (adb == null) return "未找到 adb / hdc，USB 模式需要 Android Platform Tools 或 HDC";
      try {
        string output = Run(adb, "devices");
        var serials = new System.Collections.Generic.List<string>();
        foreach (string line in output.Split('\n')) {
          string l = line.Trim();
          if (l.Length == 0 || l.StartsWith("List of devices")) continue;
          if (l.EndsWith("\tdevice") || l.EndsWith(" device")) {
            // The serial is the text before the first tab or space; for example, "ABC123\tdevice"
            // gives "ABC123".
            serials.Add(l.Split('\t')[0].Split(' ')[0]);
          }
        }
        if (serials.Count == 0) return "未检测到 USB 设备（请开启 USB/HDC 调试并授权）";
        int ok = 0;
        foreach (string s in serials) {
          string r = Run(adb, "-s " + s + " reverse tcp:" + LocalPort + " tcp:" + LocalPort);
          if (!r.ToLower().Contains("error")) ok++;
        }
        return "USB 通道已开启 · 已为 " + ok + " 台设备建立反向端口";
      } catch (Exception ex) {
        return "adb 执行失败：" + ex.Message;
      }
    }

    private string FindHdc() {
      try {
        // Searches next to the executable first, then the HDC environment variable, then fixed
        // install paths. The first existing file wins, and the result is null if none exists or a
        // lookup throws.
        string local = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "hdc.exe");
        if (System.IO.File.Exists(local)) return local;
        string hdcEnv = Environment.GetEnvironmentVariable("HDC");
        if (!string.IsNullOrEmpty(hdcEnv) && System.IO.File.Exists(hdcEnv)) return hdcEnv;
        string[] known = new string[] {
          @"D:\dev\tuoping\hdc\hdc.exe",
          @"C:\Program Files\Huawei\DevEco Studio\tools\hdc\hdc.exe",
          @"C:\Program Files\Huawei\Command Line Tools\sdk\default\openharmony\toolchains\hdc.exe",
        };
        foreach (string k in known)
          if (System.IO.File.Exists(k)) return k;
      } catch { }
      return null;
    }

    private string FindAdb() {
      try {
        string local = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "adb.exe");
        if (System.IO.File.Exists(local)) return local;
        string env = Environment.GetEnvironmentVariable("ADB");
        if (!string.IsNullOrEmpty(env) && System.IO.File.Exists(env)) return env;
        string[] known = new string[] {
          @"D:\dev\android-sdk\platform-tools\adb.exe",
          @"C:\Android\platform-tools\adb.exe",
          @"C:\platform-tools\adb.exe",
        };
        foreach (string k in known) if (System.IO.File.Exists(k)) return k;
        // As a last resort, asks where.exe to search PATH. Each output line is checked as an
        // existing file, and the length test skips blank or stray lines.
        string found = Run("where.exe", "adb");
        foreach (string line in found.Split('\n')) {
          string p = line.Trim();
          if (p.Length > 3 && System.IO.File.Exists(p)) return p;
        }
      } catch { }
      return null;
    }

    /// <summary>
    /// Returns standard output followed by standard error as one string. If the process cannot
    /// start, it returns "ERROR " plus the message, so callers never get an exception from here.
    /// </summary>
    private static string Run(string exe, string args) {
      try {
        ProcessStartInfo si = new ProcessStartInfo(exe, args);
        si.UseShellExecute = false;
        si.RedirectStandardOutput = true;
        si.RedirectStandardError = true;
        si.CreateNoWindow = true;
        using (Process p = Process.Start(si)) {
          string o = p.StandardOutput.ReadToEnd();
          string e = p.StandardError.ReadToEnd();
          p.WaitForExit(5000);
          return o + e;
        }
      } catch (Exception ex) {
        return "ERROR " + ex.Message;
      }
    }

    /// <summary>
    /// Only the listener is stopped. Connections already being piped keep running on their
    /// background threads until their streams end.
    /// </summary>
    public void Stop() {
      _running = false;
      try { if (_listener != null) _listener.Stop(); } catch { }
      _listener = null;
    }

    public void Dispose() { Stop(); }
  }
}
