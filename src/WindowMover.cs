/*
 * Moves each visible, titled top-level window of other processes whose centre lies in one screen
 * rectangle onto another, and cascades them. EnumWindows calls the anonymous callback once per
 * top-level window. The callback filters the window, restores it if maximized, clamps its size to
 * the target, and places it. It returns true so that enumeration continues, and a captured offset
 * staggers successive windows.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Tuoping {
  // 把一个屏幕上的顶层窗口整体“搬”到另一块屏幕：尽量保尺寸、错位偏移。
  public static class WindowMover {
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    private struct RECT {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
    }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    private const int SW_RESTORE = 9;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    public static void MoveFrom(Rectangle from, Rectangle to) {
      uint myPid = (uint)Process.GetCurrentProcess().Id;
      int offset = 0;
      EnumWindows(delegate(IntPtr hWnd, IntPtr lParam) {
        try {
          if (!IsWindowVisible(hWnd)) return true;
          if (GetWindowTextLength(hWnd) == 0) return true;
          uint pid; GetWindowThreadProcessId(hWnd, out pid);
          // Skips this process's own windows so the caller's interface stays where it is.
          if (pid == myPid) return true;
          RECT r;
          if (!GetWindowRect(hWnd, out r)) return true;
          int cx = (r.Left + r.Right) / 2, cy = (r.Top + r.Bottom) / 2;
          // A window counts as on the source screen by its centre point, with inclusive bounds, so
          // a window straddling two screens moves only if its centre is inside.
          if (cx < from.Left || cx > from.Right || cy < from.Top || cy > from.Bottom) return true;
          // Restores a maximized window first so that the explicit size and position below apply
          // to a normal window.
          if (IsZoomed(hWnd)) ShowWindow(hWnd, SW_RESTORE);
          // Width is at least 640 and at most the target width minus 80, never below 640. For
          // example, a 1920-wide window moving to a 1280-wide screen gets min(1920, 1200) = 1200,
          // and a 500-wide window grows to 640. Height follows the same rule with 420.
          int w = Math.Min(Math.Max(640, r.Right - r.Left), Math.Max(640, to.Width - 80));
          int h = Math.Min(Math.Max(420, r.Bottom - r.Top), Math.Max(420, to.Height - 80));
          // The offset grows by 36 per moved window and wraps at 180 across and 120 down. So the
          // fifth window lands at +30+144, +30+24, and the sixth at +30, +30+60.
          int nx = to.X + 30 + (offset % 180);
          int ny = to.Y + 30 + (offset % 120);
          offset += 36;
          // Changes neither z-order nor activation, so focus stays where it was.
          SetWindowPos(hWnd, IntPtr.Zero, nx, ny, w, h, SWP_NOZORDER | SWP_NOACTIVATE);
        } catch { }
        return true;
      }, IntPtr.Zero);
    }
  }
}
