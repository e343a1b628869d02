/*
 * Tests the ffmpeg path of CaptureEngine in two ways. The private H.264 splitter is driven
 * directly through reflection with hand-made NAL units. Monitor-mode captures run ffmpeg for real,
 * and their bytes are checked. The last test strips PATH so that ffmpeg cannot start, and shows
 * that Capture still returns GDI JPEGs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace Tuoping.Tests {
    // 指定显示器经 ffmpeg（替身转交 Debian 的 ffmpeg）采集：H264 / MJPEG 分帧与 GDI 回退
    public class FfmpegTests {
        /// <summary>
        /// These are H.264 Annex B units: a start code (0,0,0,1 or 0,0,1), then a NAL header whose
        /// low five bits give the type. The types here are 9 (access unit delimiter), 7 (SPS), 5
        /// (IDR slice) and 1 (non-IDR slice).
        /// </summary>
        private static readonly byte[] Aud = { 0, 0, 0, 1, 9, 0xF0 };
        private static readonly byte[] Sps = { 0, 0, 0, 1, 0x67, 1, 2, 3 };
        private static readonly byte[] Idr = { 0, 0, 1, 0x65, 0x88, 4, 5 };
        private static readonly byte[] Slice = { 0, 0, 1, 0x41, 0x9A, 6 };

        private static byte[] Cat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

        // FeedH264 是私有的：按读取线程的方式把字节放进缓冲，返回消耗的字节数与最新一帧
        private static int Feed(CaptureEngine e, List<byte> buf, byte[] more, out byte[] latest) {
            buf.AddRange(more);
            int consumed = (int)typeof(CaptureEngine).GetMethod("FeedH264", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(e, new object[] { buf });
            // FeedH264 only reports a count, so the consumed prefix is removed here, as the reader
            // thread would do. Whatever is left waits for the next call.
            if (consumed > 0) buf.RemoveRange(0, consumed);
            FieldInfo f = typeof(CaptureEngine).GetField("_ffmpegLatest", BindingFlags.NonPublic | BindingFlags.Instance);
            latest = (byte[])f.GetValue(e);
            // Clearing the field after reading it means latest is null unless this very call
            // finished a frame.
            f.SetValue(e, null);
            return consumed;
        }

        private static CapturedFrame FirstFrame(CaptureEngine e) {
            CapturedFrame f = null;
            // Capture returns null while no frame is ready, so it is polled for up to 20 seconds.
            Stubs.WaitFor(() => (f = e.Capture()) != null, "采集到一帧", 20000);
            return f;
        }

        [Fact]
        public void H264FramesRunFromOneAudToTheNextEvenWhenAStartCodeIsSplit() {
            CaptureEngine e = new CaptureEngine();
            List<byte> buf = new List<byte>();
            byte[] frame1 = Cat(Aud, Sps, Idr), latest;
            // frame1 plus two zero bytes gives no following AUD yet, so nothing is consumed and no
            // frame is reported.
            Assert.Equal(0, Feed(e, buf, Cat(frame1, new byte[] { 0, 0 }), out latest));
            Assert.Null(latest);
            // The bytes 0,1,9,0xF0 complete the split start code 0,0,0,1 of the next AUD, which
            // closes frame1: 6+8+7 = 21 bytes consumed. The buffer keeps the new AUD and the
            // partial slice 0,0,1,0x41 until a later boundary.
            Assert.Equal(frame1.Length, Feed(e, buf, new byte[] { 0, 1, 9, 0xF0, 0, 0, 1, 0x41 }, out latest));
            Assert.Equal(frame1, latest);
            Assert.Equal(Cat(Aud, new byte[] { 0, 0, 1, 0x41 }), buf.ToArray());
        }

        [Fact]
        public void WithoutAudsEachSliceEndsAFrame() {
            CaptureEngine e = new CaptureEngine();
            List<byte> buf = new List<byte>();
            byte[] latest;
            // With no AUD present, a slice ends its frame. Sps+Idr (8+7) and the first Slice (6)
            // make 21 consumed bytes. latest keeps only the newer of the two frames, the first
            // Slice. The second Slice stays in the buffer because nothing follows it.
            int consumed = Feed(e, buf, Cat(Sps, Idr, Slice, Slice), out latest);
            Assert.Equal(Sps.Length + Idr.Length + Slice.Length, consumed);
            Assert.Equal(Slice, latest);
            Assert.Equal(Slice, buf.ToArray());
        }

        [Fact]
        public void MonitorModeWithH264SendsAudFramesThatHoldASlice() {
            CaptureEngine e = new CaptureEngine { Mode = CaptureEngine.MODE_MONITOR, Fps = 30, MaxWidth = 640, UseH264 = true };
            CapturedFrame f = FirstFrame(e);
            e.Mode = CaptureEngine.MODE_MIRROR;
            e.Capture();
            // A monitor-mode H.264 frame must begin with a four-byte start code and an AUD header
            // (type 9).
            Assert.Equal(new byte[] { 0, 0, 0, 1, 9 }, f.Jpeg.Take(5).ToArray());
            bool slice = false;
            // Looks for any three-byte start code whose NAL type is 1 or 5, that is, a picture
            // slice. A four-byte start code also contains one.
            for (int i = 0; i + 3 < f.Jpeg.Length; i++)
                if (f.Jpeg[i] == 0 && f.Jpeg[i + 1] == 0 && f.Jpeg[i + 2] == 1 && ((f.Jpeg[i + 3] & 0x1F) == 1 || (f.Jpeg[i + 3] & 0x1F) == 5)) slice = true;
            Assert.True(slice, "帧里有图像切片");
            Assert.Equal(640, f.Width);
        }

        [Fact]
        public void MonitorModeWithoutH264SendsWholeJpegsFromFfmpeg() {
            CaptureEngine e = new CaptureEngine { Mode = CaptureEngine.MODE_MONITOR, Fps = 30, MaxWidth = 640, UseH264 = false };
            CapturedFrame f = null;
            // 就绪前是 GDI 帧；ffmpeg 的 JPEG 带有 Lavc 注释段
            Stubs.WaitFor(() => (f = e.Capture()) != null && Encoding.ASCII.GetString(f.Jpeg).Contains("Lavc"), "ffmpeg 的 JPEG", 20000);
            e.Mode = CaptureEngine.MODE_MIRROR;
            e.Capture();
            // Both the JPEG start marker (FF D8) and end marker (FF D9) must be there, so the
            // frame is a whole picture and not a piece of ffmpeg's output.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, f.Jpeg.Take(2).ToArray());
            Assert.Equal(new byte[] { 0xFF, 0xD9 }, f.Jpeg.Skip(f.Jpeg.Length - 2).ToArray());
            using (Bitmap bmp = new Bitmap(new MemoryStream(f.Jpeg))) Assert.Equal(640, bmp.Width);
        }

        [Fact]
        public void AnFfmpegThatCannotStartGivesGdiFrames() {
            // PATH is shared by the whole process, so the original is kept here and put back in
            // finally for the other tests.
            string path = Environment.GetEnvironmentVariable("PATH");
            // Drops every PATH directory that holds where.exe. ffmpeg then cannot be started, and
            // the very first Capture, made with no waiting, must already return a 640-wide GDI
            // JPEG.
            Environment.SetEnvironmentVariable("PATH", string.Join(":", path.Split(':').Where(d => !File.Exists(Path.Combine(d, "where.exe")))));
            try {
                CaptureEngine e = new CaptureEngine { Mode = CaptureEngine.MODE_MONITOR, Fps = 30, MaxWidth = 640, UseH264 = true };
                CapturedFrame f = e.Capture();
                Assert.NotNull(f);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, f.Jpeg.Take(2).ToArray());
                Assert.Equal(640, f.Width);
            } finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
