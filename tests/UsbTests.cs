/*
 * Tests UsbBridge with the adb and hdc scripts from the stubs folder; their device lists come from
 * temp files that each test writes. xUnit builds a new instance for every test, so the constructor
 * sets ADB, clears HDC and points both list files at fresh temp files. Dispose then resets ADB and
 * PATH. The cases cover device probing, the status text after EnsureReverse and a forwarded end of
 * stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tuoping.Tests {
    // USB 模式：经 adb / hdc 替身（平板的设备文件由测试写）探测设备、建立反向端口
    public class UsbTests : IDisposable {
        private readonly string _adbFile = Path.GetTempFileName(), _hdcFile = Path.GetTempFileName();
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");

        public UsbTests() {
            Environment.SetEnvironmentVariable("ADB", Path.Combine(Stubs.Dir, "adb"));
            Environment.SetEnvironmentVariable("HDC", null);
            Environment.SetEnvironmentVariable("ADB_DEVICES_FILE", _adbFile);
            Environment.SetEnvironmentVariable("HDC_TARGETS_FILE", _hdcFile);
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("ADB", null);
            Environment.SetEnvironmentVariable("PATH", _path);
        }

        [Fact]
        public void ProbeTellsOkUnauthorizedNoneAndNoAdb() {
            UsbBridge usb = new UsbBridge();
            // Any line in device state makes the probe ok. Only unauthorized lines give
            // unauthorized, and an empty list gives none.
            File.WriteAllText(_adbFile, "A1 unauthorized\nB2 device\n");
            Assert.Equal("ok", usb.ProbeDeviceState());
            File.WriteAllText(_adbFile, "A1 unauthorized\n");
            Assert.Equal("unauthorized", usb.ProbeDeviceState());
            File.WriteAllText(_adbFile, "");
            Assert.Equal("none", usb.ProbeDeviceState());
            // 没有 ADB 变量时经 where.exe 在 PATH 上找到替身；PATH 上也没有时就是没有 adb
            Environment.SetEnvironmentVariable("ADB", null);
            Assert.Equal("none", usb.ProbeDeviceState());
            Environment.SetEnvironmentVariable("PATH", string.Join(":", _path.Split(':').Where(d => !File.Exists(Path.Combine(d, "adb")))));
            Assert.Equal("error", usb.ProbeDeviceState());
        }

        [Fact]
        public void StatusAfterStartAndEnsureReverseForEachKindOfDevice() {
            // This local port differs from the 17801 and 17803 used by the other tests.
            UsbBridge usb = new UsbBridge { LocalPort = 17802 };
            Assert.True(usb.Start());
            try {
                // Started with an empty device list, the bridge reports that no device was found.
                Assert.Equal("未检测到 USB 设备（请开启 USB/HDC 调试并授权）", usb.AdbStatus);
                File.WriteAllText(_adbFile, "A1 device\nB2 device\nC3 unauthorized\n");
                // Of the three lines, only the two in device state get a reverse port, so the
                // status counts 2.
                usb.EnsureReverse();
                Assert.Equal("USB 通道已开启 · 已为 2 台设备建立反向端口", usb.AdbStatus);
                // Once HDC is set, its result replaces the ADB status, even though the ADB list
                // still holds two devices.
                Environment.SetEnvironmentVariable("HDC", Path.Combine(Stubs.Dir, "hdc"));
                File.WriteAllText(_hdcFile, "H1 unauthorized\n");
                usb.EnsureReverse();
                Assert.Equal("HDC 设备未授权：请在平板弹出窗口点「允许」后重试", usb.AdbStatus);
                File.WriteAllText(_hdcFile, "H1 device\n");
                usb.EnsureReverse();
                Assert.Equal("USB 通道已开启（HDC 数据线设备）", usb.AdbStatus);
            } finally { usb.Stop(); }
        }

        [Fact]
        public void TheTabletsEndOfStreamReachesTheServer() {
            // A plain listener on a free port plays the upstream server, so the bytes and the
            // close can be checked without TLS.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            UsbBridge usb = new UsbBridge { UpstreamHost = "127.0.0.1", UpstreamPort = ((IPEndPoint)server.LocalEndpoint).Port, LocalPort = 17803 };
            Assert.True(usb.Start());
            try {
                // The tablet writes three bytes and closes at once, before the upstream connection
                // has even been accepted.
                using (TcpClient tablet = new TcpClient("127.0.0.1", 17803)) tablet.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
                using (TcpClient upstream = server.AcceptTcpClient()) {
                    // 服务器一侧保持连接，只等平板的结束标志
                    NetworkStream s = upstream.GetStream();
                    s.ReadTimeout = 5000;
                    byte[] buf = new byte[16];
                    int total = 0, n;
                    while ((n = s.Read(buf, total, buf.Length - total)) > 0) total += n;
                    Assert.Equal(3, total);
                }
            } finally { usb.Stop(); server.Stop(); }
        }
    }
}
