// 替身（stand-in）：拓屏的平板端 App。经 TLS 连到中继（或 USB 桥的 127.0.0.1:17701），
// 用配对码与电脑端配对，接收画面帧，也可发回一帧。它不显示画面，只把帧写到文件。
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace TuopingStub {
    public class StubTablet : IDisposable {
        private readonly TcpClient _tcp;
        private readonly SslStream _ssl;

        public StubTablet(string host, int port) {
            _tcp = new TcpClient(host, port);
            _ssl = new SslStream(_tcp.GetStream(), false);
            _ssl.AuthenticateAsClient("relay.example", null, SslProtocols.Tls12, false);
            _ssl.ReadTimeout = 20000;
        }

        /// <summary>发送配对码，返回服务器的回答（PAIRED 或 ERR …）</summary>
        public string Join(string code) {
            Wire.WriteLine(_ssl, "JOIN " + code);
            return Wire.ReadLine(_ssl);
        }

        /// <summary>读一帧，连接结束时返回 null</summary>
        public byte[] ReadFrame(out byte type) {
            type = 0;
            byte[] hdr = Wire.ReadExact(_ssl, 4);
            if (hdr == null) return null;
            byte[] frame = Wire.ReadExact(_ssl, (hdr[0] << 24) | (hdr[1] << 16) | (hdr[2] << 8) | hdr[3]);
            if (frame == null) return null;
            type = frame[0];
            byte[] payload = new byte[frame.Length - 1];
            Buffer.BlockCopy(frame, 1, payload, 0, payload.Length);
            return payload;
        }

        public void Send(byte type, byte[] payload) {
            int len = payload.Length + 1;
            byte[] data = new byte[4 + len];
            data[0] = (byte)(len >> 24); data[1] = (byte)(len >> 16); data[2] = (byte)(len >> 8); data[3] = (byte)len;
            data[4] = type;
            Buffer.BlockCopy(payload, 0, data, 5, payload.Length);
            _ssl.Write(data, 0, data.Length);
            _ssl.Flush();
        }

        public void Dispose() {
            try { _ssl.Close(); } catch { }
            try { _tcp.Close(); } catch { }
        }
    }
}
