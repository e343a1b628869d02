/*
 * Shared test helpers: one server per test process on loopback port 443 with the certificate under
 * stubs/certs, a fresh empty AppData on each call, and a polling wait that fails the test on
 * timeout. The assembly attribute turns off parallel tests. These helpers need that, because they
 * change environment variables for the whole process and share one server.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using TuopingStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tuoping.Tests {
    // 测试共用：进程内启动服务器替身（127.0.0.1:443），并把用户的 AppData 指到临时目录
    public static class Stubs {
        private static StubServer _server;
        /// <summary>
        /// Dir points at the stubs folder, the base for the certificate here and for the adb and
        /// hdc paths in UsbTests.
        /// </summary>
        public static readonly string Dir = TuopingStub.Program.FindUp("stubs");

        public static StubServer Server {
            get {
                // The server is started on first read and never stopped, so all tests share its
                // state, such as registered users, ZipPath and Version.
                if (_server == null) {
                    _server = new StubServer(Path.Combine(Dir, "certs", "server.pfx"));
                    _server.Start(IPAddress.Loopback, 443);
                }
                return _server;
            }
        }

        /// <summary>新的空 AppData（Mono 取自 XDG_CONFIG_HOME）</summary>
        public static string FreshAppData() {
            string dir = Path.Combine(Path.GetTempPath(), "tuoping-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The variable is process-wide and passed to child processes. Every later AppData
            // lookup, here or in a process started afterwards, therefore uses the new directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            return dir;
        }

        public static void WaitFor(Func<bool> done, string what, int ms = 15000) {
            bool ok = false;
            // done is checked before each sleep, so a condition that is already true returns at
            // once. The default 15000 ms allows 300 checks, 50 ms apart.
            for (int i = 0; i < ms / 50 && !(ok = done()); i++) Thread.Sleep(50);
            Assert.True(ok, "等待超时：" + what);
        }
    }
}
