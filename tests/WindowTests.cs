/*
 * Tests window listing, window and screen capture, cursor drawing and WindowMover against real X11
 * windows. Extra 拓屏.exe processes run under mono to supply another process's windows, and xdotool
 * places the pointer and the windows. Every started process is kept in _others and killed in
 * Dispose, which xUnit calls after each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tuoping.Tests {
    // 经 user32 替身（X11）取窗口列表、截窗口、画光标、搬窗口
    public class WindowTests : IDisposable {
        private readonly List<Process> _others = new List<Process>();

        // 另一个进程的窗口：再启动 拓屏.exe（未登录，停在 520×600 的登录面板）
        private List<WindowInfo> StartOthers(int count) {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "拓屏.exe");
            for (int i = 0; i < count; i++) {
                // Each child inherits its own empty AppData through the environment, so it starts
                // logged out.
                Stubs.FreshAppData();
                _others.Add(Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }));
            }
            // Waits up to 30 s until at least count windows titled 拓屏 are listed, then returns all
            // of them.
            Stubs.WaitFor(() => CaptureEngine.GetOpenWindows().Count(w => w.Title == "拓屏") >= count, "其他进程的窗口", 30000);
            return CaptureEngine.GetOpenWindows().Where(w => w.Title == "拓屏").ToList();
        }

        public void Dispose() {
            // Kill can throw for a process that has already exited, so errors are ignored and the
            // rest still get killed.
            foreach (Process p in _others) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
        }

        private static void Run(string exe, string args) {
            using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })) p.WaitForExit(10000);
        }

        private static Rectangle RectOf(IntPtr hwnd) {
            // SourceRect of a window-mode engine gives that window's rectangle on screen.
            return new CaptureEngine { Mode = CaptureEngine.MODE_WINDOW, WindowHandle = hwnd }.SourceRect();
        }

        private static Bitmap Decode(CapturedFrame f) {
            return new Bitmap(new MemoryStream(f.Jpeg));
        }

        [Fact]
        public void ListsAndCapturesAnotherProcesssWindowButNotItsOwn() {
            WindowInfo other;
            using (Form own = new Form { Text = "本进程的窗口", Size = new Size(400, 300) }) {
                own.Show();
                Application.DoEvents();
                other = StartOthers(1)[0];
                // The form is open and shown while the list is read, yet it must not appear in it.
                Assert.DoesNotContain(CaptureEngine.GetOpenWindows(), w => w.Title == "本进程的窗口");
            }
            Assert.Equal(520, other.Width);
            Assert.Equal(600, other.Height);
            CaptureEngine engine = new CaptureEngine { Mode = CaptureEngine.MODE_WINDOW, WindowHandle = other.Handle, WindowTitle = other.Title };
            CapturedFrame f = null;
            // 登录面板画好后是白底
            Stubs.WaitFor(() => { f = engine.Capture(); using (Bitmap bmp = Decode(f)) return bmp.GetPixel(10, 10).GetBrightness() > 0.9f; }, "窗口画面");
            // The frame keeps the window's own 520×600 size.
            Assert.Equal(new Size(520, 600), new Size(f.Width, f.Height));
        }

        [Fact]
        public void AFrameCarriesTheCursorAtThePointer() {
            // The pointer goes to 40,700. The pixel at 43,709 (3 right, 9 down) must fall inside
            // the white arrow, and 70,730 (30 right, 30 down) on the black desktop beyond it.
            Run("xdotool", "mousemove 40 700");
            // A large MaxWidth and a high quality are set so that screen pixels can be checked at
            // their screen positions.
            CaptureEngine engine = new CaptureEngine { Mode = CaptureEngine.MODE_MIRROR, MaxWidth = 7680, Quality = 95 };
            using (Bitmap bmp = Decode(engine.Capture())) {
                Assert.True(bmp.GetPixel(43, 709).GetBrightness() > 0.8f, "箭头内部是白色");
                Assert.True(bmp.GetPixel(70, 730).GetBrightness() < 0.2f, "箭头外是黑色桌面");
            }
        }

        [Fact]
        public void MovesWindowsCentredInTheSourceWithClampAndCascade() {
            List<WindowInfo> ws = StartOthers(2);
            IntPtr a = ws[0].Handle, b = ws[1].Handle;
            // Window a starts inside the source rectangle 0,0,600,700. Window b starts outside it,
            // at 700,100, inside the destination.
            Run("xdotool", "windowmove " + a + " 0 0");
            Run("xdotool", "windowmove " + b + " 700 100");
            WindowMover.MoveFrom(new Rectangle(0, 0, 600, 700), new Rectangle(600, 100, 700, 700));
            Assert.Equal(new Rectangle(630, 130, 640, 600), RectOf(a));
            // b was not in the source, so it keeps its place and its 520×600 size.
            Assert.Equal(new Rectangle(700, 100, 520, 600), RectOf(b));
            // With source and destination the same 1280×800 area, the windows end at 30,30 and
            // 66,66. Which window gets which place is not fixed, so Contains is used.
            WindowMover.MoveFrom(new Rectangle(0, 0, 1280, 800), new Rectangle(0, 0, 1280, 800));
            Point[] places = { RectOf(a).Location, RectOf(b).Location };
            Assert.Contains(new Point(30, 30), places);
            Assert.Contains(new Point(66, 66), places);
        }
    }
}
