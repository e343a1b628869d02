/*
 * Tests the updater. DownloadAndInstall is called through reflection to fetch a zip the test
 * places on the shared server, and the PowerShell script it produces is read back from the file
 * named by POWERSHELL_LOG. Other tests check that the update answer is shown on the owner form's
 * thread, and that TryPickFastestServer writes the reachable server to server.txt unless
 * MarkServerManual was called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Tuoping.Tests {
    // 更新：经服务器替身下载更新包，经 powershell.exe 替身记下替换脚本；自动选择最快线路
    public class UpdateTests {
        /// <summary>
        /// Builds the zip with fill, serves it by setting ZipPath and points POWERSHELL_LOG at a
        /// new empty temp file. It then runs the install for version 9.9.9 with a null first
        /// argument and returns the text of the progress form's private lblStatus label.
        /// </summary>
        private static string Install(Action<ZipArchive> fill, out string log) {
            var server = Stubs.Server;
            string zip = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N") + ".zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create)) fill(z);
            server.ZipPath = zip;
            log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("POWERSHELL_LOG", log);
            UpdateProgressForm progress = new UpdateProgressForm("9.9.9");
            typeof(UpdateChecker).GetMethod("DownloadAndInstall", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { null, progress, "9.9.9", server.Url });
            return ((Label)typeof(UpdateProgressForm).GetField("lblStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(progress)).Text;
        }

        private static void Add(ZipArchive z, string name) {
            using (StreamWriter w = new StreamWriter(z.CreateEntry(name).Open())) w.Write("新版本");
        }

        [Fact]
        public void InstallsFromTheZipRootOrItsOneTopFolderAndRefusesAZipWithoutTheProgram() {
            // extracted is the temp folder where the test expects the package to be unpacked.
            string log, extracted = Path.Combine(Path.GetTempPath(), "TuopingUpdate", "new");
            // A zip with 拓屏.exe at its root copies the whole extracted folder over
            // Application.StartupPath.
            Assert.Equal("正在重启并应用更新…", Install(z => { Add(z, "拓屏.exe"); Add(z, "说明.txt"); }, out log));
            string script = File.ReadAllText(log);
            Assert.Contains("-File", script);
            Assert.Contains("Copy-Item -Path '" + extracted + "\\*' -Destination '" + Application.StartupPath + "'", script);
            // When the program sits inside one top folder, the copy must start from that folder
            // instead.
            Assert.Equal("正在重启并应用更新…", Install(z => Add(z, "拓屏 9.9.9/拓屏.exe"), out log));
            Assert.Contains("Copy-Item -Path '" + Path.Combine(extracted, "拓屏 9.9.9") + "\\*'", File.ReadAllText(log));
            // Without the main program the install fails with this message. The log file stays as
            // empty as GetTempFileName made it, so no script was written.
            Assert.Equal("更新失败：更新包内没有找到主程序", Install(z => Add(z, "其他.exe"), out log));
            Assert.Equal("", File.ReadAllText(log));
        }

        [Fact]
        public void TheAnswerIsShownOnTheOwnersThread() {
            // Giving the server the current version means nothing newer is offered, yet a box
            // titled 拓屏更新 is still expected.
            Stubs.Server.Version = UpdateChecker.CurrentVersion;
            using (Form owner = new Form()) {
                IntPtr handle = owner.Handle; // 和显示着的主窗口一样已有句柄
                List<Form> open = new List<Form>();
                // The forms already open are recorded so the timer can pick out the new box.
                foreach (Form f in Application.OpenForms) open.Add(f);
                Form box = null;
                bool onOwnerThread = false;
                // A WinForms Timer ticks on this thread's message loop, driven here by the
                // DoEvents calls in WaitFor. It takes the first new form, notes whether that form
                // belongs to this thread (InvokeRequired false), and closes it with BeginInvoke so
                // that a modal box can return.
                Timer timer = new Timer { Interval = 50 };
                timer.Tick += delegate {
                    foreach (Form f in Application.OpenForms)
                        if (!open.Contains(f) && box == null) { box = f; onOwnerThread = !f.InvokeRequired; f.BeginInvoke(new Action(f.Close)); }
                };
                timer.Start();
                UpdateChecker.Check(owner);
                Stubs.WaitFor(() => { Application.DoEvents(); return box != null; }, "更新提示");
                timer.Stop();
                Assert.Equal("拓屏更新", box.Text);
                Assert.True(onOwnerThread);
            }
        }

        [Fact]
        public void PicksTheFastestReachableServerUnlessOneWasChosenByHand() {
            string settings = Path.Combine(Stubs.FreshAppData(), "Tuoping", "server.txt");
            // Binding port 0 and stopping at once yields a local port with nothing listening on
            // it, which must lose to the live listener below.
            TcpListener open = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            int port = ((IPEndPoint)open.LocalEndpoint).Port;
            open.Stop();
            TcpListener listening = new TcpListener(IPAddress.Loopback, 0);
            listening.Start();
            try {
                // The first entry gives its port under the key p; the second gives the live port
                // as a string.
                string json = "{\"servers\":[{\"host\":\"localhost\",\"p\":" + port + "},{\"host\":\"localhost\",\"port\":\"" + ((IPEndPoint)listening.LocalEndpoint).Port + "\"}]}";
                MethodInfo pick = typeof(UpdateChecker).GetMethod("TryPickFastestServer", BindingFlags.NonPublic | BindingFlags.Static);
                pick.Invoke(null, new object[] { new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) });
                // The winner is saved as host:port in server.txt under the fresh AppData.
                Assert.Equal("localhost:" + ((IPEndPoint)listening.LocalEndpoint).Port, File.ReadAllText(settings));
                UpdateChecker.WriteServerSettings("relay.example", 443);
                // After a manual choice, the same pick must leave the saved server as it is.
                UpdateChecker.MarkServerManual();
                pick.Invoke(null, new object[] { new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json) });
                Assert.Equal("relay.example:443", File.ReadAllText(settings));
            } finally { listening.Stop(); }
        }
    }
}
