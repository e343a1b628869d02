/*
 * Captures the selected monitor or window as encoded frames. On each call, Capture chooses a path.
 * In monitor mode at 30 fps or more, it takes the newest frame from an external ffmpeg ddagrab
 * process, whose output a background thread splits into JPEG images or H.264 access units.
 * Otherwise it grabs pixels with GDI, draws a cursor arrow, scales to MaxWidth and encodes JPEG
 * through libjpeg-turbo or GDI+. Changing any setting that shapes the ffmpeg command restarts it
 * on the next capture, and a failed start or stream switches to GDI for at least 8 seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace Tuoping
{
    /// <summary>截取到的一帧</summary>
    public class CapturedFrame
    {
        public byte[] Jpeg;
        public int Width;
        public int Height;
    }

    /// <summary>可选窗口</summary>
    public class WindowInfo
    {
        public IntPtr Handle;
        public string Title;
        public int Width;
        public int Height;
        public override string ToString() { return Title + "   (" + Width + "×" + Height + ")"; }
    }

    /// <summary>屏幕捕获引擎（支持多显示器选择 / 窗口级采集，GDI + 光标叠加 + JPEG 编码）</summary>
    public class CaptureEngine
    {
        // 三种模式：0 = 画面镜像；1 = 指定显示器(按选择的屏幕索引)；2 = 指定窗口
        public const int MODE_MIRROR = 0;
        public const int MODE_MONITOR = 1;
        public const int MODE_WINDOW = 2;           // 指定应用级窗口
        /// <summary>
        /// Mirror and monitor modes both capture Screen.AllScreens[MonitorIndex] through
        /// SourceRect, but only monitor mode can use ffmpeg. Window mode uses WindowHandle and
        /// falls back to the monitor when the handle is zero or its rectangle is unusable.
        /// </summary>
        public volatile int Mode = MODE_MIRROR;
        public volatile int MonitorIndex = 0;       // 所选显示器索引
        /// <summary>
        /// JPEG quality on the 0 to 100 scale used by both encoders; Capture caps it at high frame
        /// rates, and StartFfmpeg maps it to an MJPEG qscale.
        /// </summary>
        public volatile int Quality = 62;           // 推流画质
        public volatile int Fps = 60;               // 目标帧率
        /// <summary>
        /// Only shrinks GDI frames that are wider than it, and is ignored when zero or negative;
        /// the ffmpeg path raises it to at least 320 through EffectiveMaxWidth.
        /// </summary>
        public volatile int MaxWidth = 1920;        // 推流的最大宽度
        public volatile int TargetBitrateMbps = 20; // H264 目标码率(Mbps)
        public volatile bool UseH264 = true;        // 使用 H264 编码
        public volatile bool H264Available = true;  // H264 编码器是否可用
        public IntPtr WindowHandle = IntPtr.Zero;   // 指定的窗口句柄(Mode=WINDOW)
        public string WindowTitle = "";             // 窗口标题
        public string ModeName { get { return Mode == MODE_WINDOW ? "window" : (Mode == MODE_MONITOR ? "monitor" : "mirror"); } }

        /// <summary>
        /// Written by CaptureWindow and read by Capture to place the cursor overlay.
        /// </summary>
        private Point _lastClientOrigin = Point.Empty; // 最近一次窗口客户区原点(屏幕坐标,左上)
        // JPEG 编码器（首次使用时缓存）
        private System.Drawing.Imaging.ImageCodecInfo _jpegCodec;
        private Process _ffmpeg;         // ddagrab 外部采集进程（Mode=1 且 Fps >= 30 时）
        private Thread  _ffmpegThread;   // 读取线程
        /// <summary>
        /// Filled by the reader thread with each complete frame, then taken and cleared by
        /// GetFfmpegFrame. A frame is therefore handed out at most once, and frames not collected
        /// in time are overwritten by newer ones.
        /// </summary>
        private volatile byte[] _ffmpegLatest; // 最新一帧数据
        private volatile bool   _ffmpegFailed; // ddagrab 启动失败标记
        private volatile bool   _h264Confirmed;
        private int _frameCount;
        private DateTime _ffmpegFailedAt = DateTime.MinValue; // 最近一次失败时间
        /// <summary>
        /// Settings string the running process was started with; GetFfmpegFrame restarts ffmpeg
        /// when the current string differs, and the reader picks its parser by whether it ends in
        /// |True.
        /// </summary>
        private string _ffmpegKey = "";  // 当前进程对应的参数组合

        // libjpeg-turbo 直接 P/Invoke
        [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr tjInitCompress();
        [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int tjCompress2(
            IntPtr handle,
            IntPtr srcBuf, int width, int pitch, int height, int pixelFormat,
            ref IntPtr jpegBuf, ref UIntPtr jpegSize,
            int jpegSubsamp, int jpegQual, int flags);
        [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void tjFree(IntPtr buffer);
        /// <summary>
        /// One compressor handle shared by all instances and created lazily on the first encode;
        /// every use goes through _tjLock, so libjpeg-turbo encodes one frame at a time
        /// process-wide.
        /// </summary>
        private static IntPtr _tjHandle = IntPtr.Zero;
        private static readonly object _tjLock = new object();

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>指定窗口当前的屏幕矩形(左上 + 宽高)，失败则返回所选显示器</summary>
        public Rectangle SourceRect()
        {
            // Returns the whole window rectangle, frame included, only when GetWindowRect succeeds
            // and the width and height, each raised to at least 2, are both under 32000.
            // CaptureWindow later crops it to the client area.
            if (Mode == MODE_WINDOW && WindowHandle != IntPtr.Zero)
            {
                RECT r;
                if (GetWindowRect(WindowHandle, out r))
                {
                    int w = Math.Max(2, r.Right - r.Left), h = Math.Max(2, r.Bottom - r.Top);
                    if (w < 32000 && h < 32000)
                        return new Rectangle(r.Left, r.Top, w, h);
                }
            }
            int idx = MonitorIndex;
            if (idx < 0 || idx >= Screen.AllScreens.Length) idx = 0;  // 越界时回退到第一块屏
            return Screen.AllScreens[idx].Bounds;
        }

        /// <summary>捕获一帧并编码（若 Mode=1 且 Fps>=30 则优先走 ddagrab）</summary>
        public CapturedFrame Capture()
        {
            // Callers must handle a null result, which occurs only on the H.264 ffmpeg path while
            // no new frame has arrived. In MJPEG mode, or while ffmpeg is marked failed, a missing
            // frame is replaced by a GDI capture from the code below.
            if (Mode == MODE_MONITOR && Fps >= 30)
            {
                byte[] jpg = GetFfmpegFrame();
                if (jpg != null)
                {
                    Rectangle source = SourceRect();
                    int mw = EffectiveMaxWidth();
                    // The size is computed, not read from the stream: the width is the one passed
                    // to ffmpeg's scale filter, and the height keeps the source aspect. A
                    // 2560×1440 monitor with MaxWidth 1920 gives 1920×1080; with MaxWidth 200, the
                    // floor of 320 gives 320×180. On the H.264 path, the Jpeg field carries H.264
                    // bytes.
                    int mh = Math.Max(2, (int)Math.Round((double)source.Height * mw / Math.Max(1, source.Width)));
                    return new CapturedFrame { Jpeg = jpg, Width = mw, Height = mh };
                }
                // ddagrab 启动中但当前帧未就绪 → 返回 null(跳过，不发 GDI 帧)
                if (UseH264 && !_ffmpegFailed) return null;
            }
            else
            {
                // Any other mode, or a rate below 30 fps, kills the process. StopFfmpeg also
                // clears the failure flag, so returning to the ffmpeg path starts a fresh process
                // at once.
                StopFfmpeg(); // 切走了就杀进程
            }

            Rectangle rc = SourceRect();
            Bitmap bmp = null;
            Bitmap frameBmp = null;
            try
            {
                Point origin = rc.Location;
                if (Mode == MODE_WINDOW && WindowHandle != IntPtr.Zero)
                {
                    // PrintWindow 优先；失败回退 CopyFromScreen
                    bmp = CaptureWindow(WindowHandle, rc);
                    // A successful PrintWindow capture may be cropped to the client area, so the
                    // cursor is placed relative to the origin CaptureWindow recorded rather than
                    // the window corner.
                    if (bmp != null) origin = _lastClientOrigin;
                }
                if (bmp == null)
                {
                    // Both capture paths produce 24bpp bitmaps, the format EncodeJpeg locks and
                    // passes to libjpeg-turbo as BGR; each side is at least 2 pixels, and the
                    // cursor is drawn before scaling so it shrinks with the picture.
                    bmp = new Bitmap(Math.Max(2, rc.Width), Math.Max(2, rc.Height), PixelFormat.Format24bppRgb);
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(rc.X, rc.Y, 0, 0, new Size(bmp.Width, bmp.Height), CopyPixelOperation.SourceCopy);
                }
                DrawCursorOverlay(bmp, origin);

                // 超过最大宽度时缩放
                int maxW = MaxWidth;
                // For example, a 3840×2160 capture with MaxWidth 1920 becomes 1920×1080 with
                // bilinear filtering; narrower captures are encoded unscaled.
                if (bmp.Width > maxW && maxW > 0)
                {
                    int nw = maxW;
                    int nh = Math.Max(2, (int)Math.Round(bmp.Height * (double)nw / bmp.Width));
                    frameBmp = new Bitmap(nw, nh, PixelFormat.Format24bppRgb);
                    using (Graphics g = Graphics.FromImage(frameBmp))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
                        g.DrawImage(bmp, 0, 0, nw, nh);
                    }
                }
                else frameBmp = bmp;

                int q = Quality;
                // Higher frame rates trade quality for size. With Quality 62, rates of 120 fps or
                // more encode at 35, 90 to 119 fps at 45, and lower rates at 62.
                if (Fps >= 120) q = Math.Min(q, 35);
                else if (Fps >= 90) q = Math.Min(q, 45);

                byte[] data = EncodeJpeg(frameBmp, q);
                return new CapturedFrame { Jpeg = data, Width = frameBmp.Width, Height = frameBmp.Height };
            }
            finally
            {
                // The scaled copy is disposed separately only when it is a different bitmap; the
                // capture bitmap is always disposed, including when encoding throws.
                if (frameBmp != null && frameBmp != bmp) frameBmp.Dispose();
                if (bmp != null) bmp.Dispose();
            }
        }

        /// <summary>PrintWindow 截取窗口并裁剪到客户区，失败返回 null</summary>
        private Bitmap CaptureWindow(IntPtr hwnd, Rectangle rect)
        {
            // Returns a bitmap the caller owns, or null when PrintWindow fails or anything throws;
            // the caller then falls back to copying the screen rectangle.
            try
            {
                Bitmap bmp = new Bitmap(Math.Max(2, rect.Width), Math.Max(2, rect.Height), PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // PrintWindow draws through a device context borrowed from the Graphics
                    // object, which is released before the bitmap is used again.
                    IntPtr hdc = g.GetHdc();
                    bool ok = PrintWindow(hwnd, hdc, 2); // PW_RENDERFULLCONTENT
                    g.ReleaseHdc(hdc);
                    if (!ok) { bmp.Dispose(); return null; }
                }
                // PrintWindow 返回整个窗口：裁剪掉标题栏 / 边框，只留纯客户区
                RECT cr; POINT zero = new POINT { X = 0, Y = 0 };
                if (GetClientRect(hwnd, out cr) && ClientToScreen(hwnd, ref zero))
                {
                    // This is stored as soon as the client origin is known. If the crop below does
                    // not fit, the window's own corner replaces it before the uncropped return.
                    _lastClientOrigin = new Point(zero.X, zero.Y);
                    int cw = Math.Max(2, cr.Right - cr.Left), ch = Math.Max(2, cr.Bottom - cr.Top);
                    int offX = zero.X - rect.X, offY = zero.Y - rect.Y;
                    // The crop is taken only when the client area lies fully inside the captured
                    // window. Take a window at (100,50) sized 800×600, with client origin (108,81)
                    // and client size 784×561. The offsets are 8 and 31; since 8+784 ≤ 800 and
                    // 31+561 ≤ 600, a 784×561 image is returned.
                    if (offX >= 0 && offY >= 0 && offX + cw <= bmp.Width && offY + ch <= bmp.Height)
                    {
                        Bitmap cropped = new Bitmap(cw, ch, PixelFormat.Format24bppRgb);
                        using (Graphics g = Graphics.FromImage(cropped))
                        {
                            g.DrawImage(bmp, new Rectangle(0, 0, cw, ch), new Rectangle(offX, offY, cw, ch), GraphicsUnit.Pixel);
                        }
                        bmp.Dispose();
                        return cropped;
                    }
                }
                _lastClientOrigin = rect.Location;
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>JPEG 编码（libjpeg-turbo 优先，失败回退 GDI）</summary>
        private static byte[] EncodeJpeg(Bitmap bmp, int quality)
        {
            // 优先 libjpeg-turbo P/Invoke
            try
            {
                // The lock guards both the lazy creation of the shared handle and its use. If
                // turbojpeg.dll cannot be loaded or the handle stays zero, encoding falls through
                // to the GDI+ encoder below, and initialization is tried again on the next frame.
                lock (_tjLock)
                {
                    if (_tjHandle == IntPtr.Zero)
                        _tjHandle = tjInitCompress();
                    if (_tjHandle != IntPtr.Zero)
                    {
                        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                        System.Drawing.Imaging.BitmapData bd = bmp.LockBits(rect,
                            ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                        try
                        {
                            IntPtr jpegBuf = IntPtr.Zero;
                            UIntPtr jpegSize = UIntPtr.Zero;
                            // The stride is passed as the row pitch, so the padding GDI+ adds to
                            // each 24bpp row is skipped. Pixel format 1 reads bytes as blue,
                            // green, red, matching how GDI+ stores Format24bppRgb. Flags 0 let the
                            // library allocate the output buffer, because jpegBuf starts as zero.
                            int tjErr = tjCompress2(
                                _tjHandle,
                                bd.Scan0, bmp.Width, bd.Stride, bmp.Height,
                                /* TJPF_BGR */ 1,
                                ref jpegBuf, ref jpegSize,
                                /* TJSAMP_420 */ 2,
                                quality, 0);
                            if (tjErr == 0 && jpegBuf != IntPtr.Zero)
                            {
                                // The library buffer is copied into a managed array and freed
                                // before returning; on an error code, any buffer it allocated is
                                // freed, and encoding falls back to GDI+.
                                int len = (int)(ulong)jpegSize;
                                byte[] jpeg = new byte[len];
                                Marshal.Copy(jpegBuf, jpeg, 0, len);
                                tjFree(jpegBuf);
                                return jpeg;
                            }
                            if (jpegBuf != IntPtr.Zero) tjFree(jpegBuf);
                        }
                        finally { bmp.UnlockBits(bd); }
                    }
                }
            }
            catch { }

            // GDI 回退
            using (MemoryStream ms = new MemoryStream())
            {
                // The GDI+ fallback passes the same quality as an encoder parameter, and the codec
                // is looked up by MIME type on every call.
                var ep = new System.Drawing.Imaging.EncoderParameters(1);
                ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                System.Drawing.Imaging.ImageCodecInfo codec = GetJpegCodecStatic();
                bmp.Save(ms, codec, ep);
                return ms.ToArray();
            }
        }

        private static System.Drawing.Imaging.ImageCodecInfo GetJpegCodecStatic()
        {
            foreach (System.Drawing.Imaging.ImageCodecInfo info in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
                if (info.MimeType == "image/jpeg") return info;
            return null;
        }

        private int EffectiveMaxWidth()
        {
            return Math.Max(320, MaxWidth);
        }

        /// <summary>
        /// Returns the newest undelivered frame, or null. After a failure it returns null for 8
        /// seconds, then kills any leftover process and clears the key so that a restart follows.
        /// </summary>
        private byte[] GetFfmpegFrame()
        {
            if (_ffmpegFailed)
            {
                TimeSpan since = DateTime.Now - _ffmpegFailedAt;
                if (since.TotalSeconds < 8) return null;
                _ffmpegFailed = false;
                try { if (_ffmpeg != null) { _ffmpeg.Kill(); _ffmpeg = null; } } catch { }
                _ffmpegKey = "";
            }

            int maxW = EffectiveMaxWidth();
            // The key collects every setting that shapes the ffmpeg command. For example,
            // 0|60|1920|62|20|True means monitor 0 at 60 fps, width 1920, quality 62, 20 Mbps and
            // H.264.
            string key = MonitorIndex + "|" + Fps + "|" + maxW + "|" + Quality + "|" + TargetBitrateMbps + "|" + UseH264;
            if (_ffmpeg == null || key != _ffmpegKey)
                StartFfmpeg(key, maxW);

            byte[] frame = _ffmpegLatest;
            _ffmpegLatest = null;
            return frame;
        }

        private void StartFfmpeg(string key, int maxW)
        {
            StopFfmpeg();
            try
            {
                string ffmpeg = FindFfmpeg();
                if (ffmpeg == null)
                {
                    _ffmpegFailed = true; _ffmpegFailedAt = DateTime.Now;
                    return;
                }

                string encoder;
                if (UseH264)
                {
                    encoder = "-c:v h264_mf -b:v " + Math.Max(2, TargetBitrateMbps) + "M -threads 4 -f h264 -";
                }
                else
                {
                    // The MJPEG scale runs opposite to Quality, and a lower qscale means better
                    // images. Quality 62 gives 31 - 1674/100 = 15, Quality 100 gives 4, and
                    // Quality 0 gives 31, which is clamped to 28.
                    int qscale = Math.Max(2, Math.Min(28, 31 - Quality * 27 / 100));
                    encoder = "-c:v mjpeg -q:v " + qscale + " -threads 4 -f mjpeg -";
                }

                // ddagrab captures output MonitorIndex on the GPU at Fps with the pointer drawn.
                // hwdownload and format=bgra bring frames into system memory, and scale sets the
                // width to maxW with an even height that keeps the aspect. The encoded stream goes
                // to standard output.
                var psi = new ProcessStartInfo(ffmpeg)
                {
                    UseShellExecute = false, RedirectStandardOutput = true,
                    RedirectStandardError = true, CreateNoWindow = true,
                    Arguments = "-hide_banner -loglevel error "
                        + "-f lavfi -i \"ddagrab=output_idx=" + MonitorIndex
                        + ":framerate=" + Fps + ":draw_mouse=1\" "
                        + "-vf \"hwdownload,format=bgra,scale=" + maxW + ":-2\" "
                        + encoder
                };
                Process proc = Process.Start(psi);
                _ffmpeg = proc;
                // The key and reset state are recorded only after the process has started; a throw
                // before this point marks a failure and starts the 8-second backoff.
                _ffmpegKey = key;
                _ffmpegLatest = null;
                _frameCount = 0;

                // 排空 stderr
                Thread errThr = new Thread(() =>
                {
                    // Standard error is read to the end on its own thread, so a full pipe cannot
                    // stall ffmpeg.
                    try { while (proc.StandardError.ReadLine() != null) { } }
                    catch { }
                });
                errThr.IsBackground = true;
                errThr.Start();

                _ffmpegThread = new Thread(() => ReadFfmpegFrames(proc));
                _ffmpegThread.IsBackground = true;
                _ffmpegThread.Name = "TuopingFfmpegReader";
                _ffmpegThread.Start();
            }
            catch
            {
                _ffmpegFailed = true; _ffmpegFailedAt = DateTime.Now;
                _ffmpeg = null;
            }
        }

        /// <summary>
        /// Accumulates standard output and lets the parser cut complete frames from the front of
        /// the buffer, keeping only the unfinished tail. The loop ends when the stream ends, a read
        /// throws, or more than 8 MiB remain without a complete frame; the finally block then kills
        /// the process.
        /// </summary>
        private void ReadFfmpegFrames(Process proc)
        {
            try
            {
                List<byte> buf = new List<byte>(1048576);
                byte[] tmp = new byte[65536];
                Stream s = proc.StandardOutput.BaseStream;
                for (; ; )
                {
                    int n = s.Read(tmp, 0, tmp.Length);
                    if (n <= 0) break;
                    for (int i = 0; i < n; i++) buf.Add(tmp[i]);
                    int consumed = 0;
                    if (_ffmpegKey != null && _ffmpegKey.EndsWith("|True"))
                        consumed = FeedH264(buf);
                    else
                        consumed = FeedMjpeg(buf);
                    if (consumed > 0) buf.RemoveRange(0, consumed);

                    if (buf.Count > 8388608)
                    {
                        _ffmpegFailed = true; _ffmpegFailedAt = DateTime.Now;
                        break;
                    }
                }
            }
            catch { }
            finally
            {
                if (proc != null && !proc.HasExited) { try { proc.Kill(); } catch { } }
                // A process replaced by StopFfmpeg or a restart no longer equals _ffmpeg, so its
                // reader ends quietly without flagging the newer process as failed.
                if (proc != null && object.ReferenceEquals(proc, _ffmpeg))
                {
                    _ffmpegFailed = true; _ffmpegFailedAt = DateTime.Now;
                }
                if (proc != null) proc.Dispose();
            }
        }

        /// <summary>
        /// Extracts each complete JPEG, from an FFD8 start marker to the next FFD9 end marker, and
        /// keeps only the newest in _ffmpegLatest. The return value is the offset just after the
        /// last complete image. A buffer holding one whole image and half of the next keeps only
        /// the half, and a buffer with no complete image returns 0.
        /// </summary>
        private int FeedMjpeg(List<byte> buf)
        {
            int searchFrom = 0;
            for (; ; )
            {
                int s = IndexOfJpeg(buf, 0xFFD8, searchFrom);
                if (s < 0) break;
                int e = IndexOfJpeg(buf, 0xFFD9, s + 2);
                if (e < 0) break;
                int len = e + 2 - s;
                byte[] jpg = new byte[len];
                buf.CopyTo(s, jpg, 0, len);
                _ffmpegLatest = jpg;
                searchFrom = e + 2;
            }
            return searchFrom;
        }

        /// <summary>
        /// Scans for 3-byte and 4-byte Annex B start codes and records each NAL unit's type from
        /// the low 5 bits of its header byte. The last unit found is never consumed, because its
        /// end is not yet known, and with AUDs nothing from the last AUD on is consumed.
        /// </summary>
        private int FeedH264(List<byte> buf)
        {
            List<int> starts = new List<int>();
            List<int> types = new List<int>();
            int i = 0;
            while (i + 3 < buf.Count)
            {
                if (buf[i] == 0 && buf[i + 1] == 0)
                {
                    if (buf[i + 2] == 1 || (buf[i + 2] == 0 && buf[i + 3] == 1))
                    {
                        int scLen = (buf[i + 2] == 1) ? 3 : 4;
                        int offset = i + scLen;
                        if (offset < buf.Count)
                        {
                            starts.Add(i);
                            // The type is the low 5 bits of the byte after the start code; in
                            // H.264, type 9 is an access unit delimiter, and types 1 and 5 are
                            // non-IDR and IDR slices.
                            types.Add(buf[offset] & 0x1F);
                        }
                        i += scLen;
                        continue;
                    }
                }
                i++;
            }

            if (starts.Count == 0) return 0;

            int consumed = 0;
            // Take the units AUD, SPS, PPS, IDR, AUD, slice, AUD. Two frames are cut, from the
            // first AUD to the second and from the second to the third. The newer frame is kept,
            // and the offset of the third AUD is returned.
            for (int unit = 0; unit + 1 < starts.Count; unit++)
            {
                if (types[unit] == 9)
                {
                    // A frame runs from this AUD to the next one. Without a next AUD the frame is
                    // not complete yet and stays in the buffer.
                    int aud = starts[unit];
                    int next = unit + 1;
                    while (next < starts.Count && types[next] != 9) next++;
                    if (next == starts.Count) break;
                    int end = starts[next];
                    if (end > aud)
                    {
                        byte[] frame = new byte[end - aud];
                        buf.CopyTo(aud, frame, 0, frame.Length);
                        _ffmpegLatest = frame;
                        _frameCount++;
                        consumed = end;
                    }
                }
            }
            // Each fallback frame spans everything from the previous cut up to the unit after a
            // slice, so parameter sets travel with their slice. For SPS, PPS, IDR, slice, the
            // frame covers SPS through IDR, and the last slice waits for a following start code.
            if (consumed > 0) return consumed;

            // 回退：没有 AUD 时，以图像切片(类型 1 / 5)作为帧边界
            for (int unit = 0; unit + 1 < starts.Count; unit++)
            {
                int t = types[unit];
                if (t == 1 || t == 5)
                {
                    int end = starts[unit + 1];
                    if (end > consumed)
                    {
                        byte[] frame = new byte[end - consumed];
                        buf.CopyTo(consumed, frame, 0, frame.Length);
                        _ffmpegLatest = frame;
                        _frameCount++;
                        consumed = end;
                    }
                }
            }
            return consumed;
        }

        /// <summary>
        /// Returns the index of the first two-byte marker, high byte first, at or after from, or -1
        /// when there is none.
        /// </summary>
        private static int IndexOfJpeg(List<byte> buf, int pattern, int from)
        {
            for (int i = from; i + 1 < buf.Count; i++)
            {
                if (buf[i] == (byte)(pattern >> 8) && buf[i + 1] == (byte)(pattern & 0xFF))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Looks for ffmpeg.exe next to the application first, then asks where.exe to search the
        /// PATH and takes the first output line that names an existing file. Returns null when
        /// neither finds one or the search throws.
        /// </summary>
        private static string FindFfmpeg()
        {
            try
            {
                string local = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "ffmpeg.exe");
                if (File.Exists(local)) return local;
                // PATH 上搜索
                var psi = new ProcessStartInfo("where.exe", "ffmpeg") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
                using (Process p = Process.Start(psi))
                {
                    if (p != null)
                    {
                        string output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(3000);
                        foreach (var line in output.Split('\n'))
                        {
                            string t = line.Trim();
                            if (t.Length > 3 && File.Exists(t)) return t;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Resets every ffmpeg field, including the failure flag, without waiting for the reader
        /// thread.
        /// </summary>
        private void StopFfmpeg()
        {
            try
            {
                if (_ffmpeg != null && !_ffmpeg.HasExited)
                    _ffmpeg.Kill();
            }
            catch { }
            _ffmpeg = null;
            _ffmpegThread = null;
            _ffmpegLatest = null;
            _ffmpegKey = "";
            _ffmpegFailed = false;
        }

        /// <summary>
        /// Draws a fixed white arrow with a black outline, about 13×20 pixels, at the pointer's
        /// position relative to origin, whatever the real cursor shape is. A pointer outside the
        /// bitmap, or a failed call, draws nothing.
        /// </summary>
        private void DrawCursorOverlay(Bitmap bmp, Point origin)
        {
            try
            {
                POINT p;
                if (!GetCursorPos(out p)) return;
                int x = p.X - origin.X, y = p.Y - origin.Y;
                if (x < 0 || y < 0 || x >= bmp.Width || y >= bmp.Height) return;
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    Point[] arrow = new Point[] {
                        new Point(x, y),
                        new Point(x, y + 17),
                        new Point(x + 4, y + 13),
                        new Point(x + 8, y + 20),
                        new Point(x + 11, y + 19),
                        new Point(x + 7, y + 12),
                        new Point(x + 13, y + 12)
                    };
                    using (SolidBrush fill = new SolidBrush(Color.White))
                    using (Pen outline = new Pen(Color.Black, 1.4f))
                    {
                        g.FillPolygon(fill, arrow);
                        g.DrawPolygon(outline, arrow);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds the JPEG encoder once and keeps it in _jpegCodec for later calls on this instance.
        /// </summary>
        private ImageCodecInfo GetJpegCodec()
        {
            if (_jpegCodec != null) return _jpegCodec;
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo info in codecs)
                if (info.MimeType == "image/jpeg") { _jpegCodec = info; break; }
            return _jpegCodec;
        }

        /// <summary>
        /// Lists top-level windows that can be chosen for window mode: visible, titled, owned by
        /// another process and at least 240×160 pixels. A few shell and input-method windows are
        /// dropped by exact title. The callback always returns true, so enumeration continues even
        /// after an error on one window.
        /// </summary>
        public static List<WindowInfo> GetOpenWindows()
        {
            var list = new List<WindowInfo>();
            uint myPid = (uint)Process.GetCurrentProcess().Id;
            EnumWindows(delegate (IntPtr hWnd, IntPtr lParam)
            {
                try
                {
                    if (!IsWindowVisible(hWnd)) return true;
                    int len = GetWindowTextLength(hWnd);
                    if (len <= 0) return true;
                    uint pid;
                    GetWindowThreadProcessId(hWnd, out pid);
                    if (pid == myPid) return true;         // 排除自身
                    RECT rc;
                    if (!GetWindowRect(hWnd, out rc)) return true;
                    int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
                    if (w < 240 || h < 160) return true;   // 过滤过小的窗口
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(len + 2);
                    GetWindowText(hWnd, sb, sb.Capacity);
                    string title = sb.ToString();
                    if (string.IsNullOrWhiteSpace(title)) return true;
                    if (title == "Program Manager" || title == "Windows 输入体验" || title == "默认 IME") return true;
                    list.Add(new WindowInfo { Handle = hWnd, Title = title, Width = w, Height = h });
                }
                catch { }
                return true;
            }, IntPtr.Zero);
            return list;
        }
    }
}
