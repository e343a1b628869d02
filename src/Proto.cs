using System;

namespace Tuoping {
    // 帧格式：4 字节大端长度（类型 + 负载）、1 字节类型、负载
    public static class Proto {
        public static byte[] Pack(byte type, byte[] payload) {
            int len = 1 + payload.Length;
            byte[] data = new byte[4 + len];
            data[0] = (byte)(len >> 24);
            data[1] = (byte)(len >> 16);
            data[2] = (byte)(len >> 8);
            data[3] = (byte)len;
            data[4] = type;
            Buffer.BlockCopy(payload, 0, data, 5, payload.Length);
            return data;
        }
    }
}
