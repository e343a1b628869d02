/*
 * Tests RelayClient against the server from Stubs.Server, with StubTablet as the tablet. The host
 * gets a six-digit code, the tablet joins with it, and frames then flow both ways as a type byte
 * plus a payload. Relay events are pushed into BlockingCollections so the test thread can wait on
 * them with timeouts. Other cases cover a token the server never issued and a pairing carried
 * through UsbBridge's local port.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using TuopingStub;
using Xunit;

namespace Tuoping.Tests {
    public class RelayTests {
        /// <summary>
        /// Every relay here uses the same device id and name; only the token and the collections
        /// that receive codes and log lines change.
        /// </summary>
        private static RelayClient Host(string token, BlockingCollection<string> codes, BlockingCollection<string> logs) {
            RelayClient relay = new RelayClient { AccountToken = token, DeviceId = "dev-0001", DeviceName = "测试电脑" };
            relay.CodeReceived += c => codes.Add(c);
            relay.Log += m => logs.Add(m);
            return relay;
        }

        [Fact]
        public void PairsSendsBothWaysAndGetsANewCodeAfterTheTabletLeaves() {
            var server = Stubs.Server;
            string error;
            // A freshly registered account supplies a token the server accepts.
            AccountInfo acc = AccountApi.Register("relay" + Guid.NewGuid().ToString("N").Substring(0, 8), "pw", out error);
            var codes = new BlockingCollection<string>();
            var received = new BlockingCollection<Tuple<byte, byte[]>>();
            bool paired = false;
            RelayClient relay = Host(acc.Token, codes, new BlockingCollection<string>());
            relay.Paired += () => paired = true;
            relay.FrameReceived += (t, p) => received.Add(Tuple.Create(t, p));
            relay.Start();
            try {
                string code, next;
                // Waits up to 15 s for the first code, which must be exactly six digits.
                Assert.True(codes.TryTake(out code, 15000));
                Assert.Matches("^[0-9]{6}$", code);
                using (StubTablet tablet = new StubTablet("relay.example", 443)) {
                    Assert.Equal("PAIRED", tablet.Join(code));
                    // Both the Paired event and the IsPaired property must show the pairing.
                    Stubs.WaitFor(() => paired && relay.IsPaired, "配对");
                    // 300,000 random bytes from a fixed seed make a frame far larger than one TLS
                    // record. The JSON frame sent right after it must still arrive second, in
                    // order.
                    byte[] big = new byte[300000];
                    new Random(1).NextBytes(big);
                    relay.SendFrame(1, big);
                    relay.SendJson(2, "{\"msg\":\"你好\"}");
                    byte type;
                    Assert.True(big.SequenceEqual(tablet.ReadFrame(out type)));
                    Assert.Equal(1, type);
                    Assert.Equal("{\"msg\":\"你好\"}", Encoding.UTF8.GetString(tablet.ReadFrame(out type)));
                    Assert.Equal(2, type);
                    // A type-5 frame from the tablet must come back through FrameReceived with its
                    // type and payload intact.
                    tablet.Send(5, Encoding.UTF8.GetBytes("tap"));
                    Tuple<byte, byte[]> back;
                    Assert.True(received.TryTake(out back, 5000));
                    Assert.Equal(5, back.Item1);
                    Assert.Equal("tap", Encoding.UTF8.GetString(back.Item2));
                }
                // Leaving the using block closes the tablet. The relay must then drop the pairing
                // and receive another code within 15 s.
                Assert.True(codes.TryTake(out next, 15000));
                Assert.False(relay.IsPaired);
            } finally { relay.Stop(); }
        }

        [Fact]
        public void ARefusedTokenReachesLog() {
            var server = Stubs.Server;
            var logs = new BlockingCollection<string>();
            // "not-issued" is a token the server never gave out, so the first log line must carry
            // the expired-login message.
            RelayClient relay = Host("not-issued", new BlockingCollection<string>(), logs);
            relay.Start();
            try {
                string msg;
                Assert.True(logs.TryTake(out msg, 15000));
                Assert.Contains("账号登录已失效", msg);
            } finally { relay.Stop(); }
        }

        [Fact]
        public void UsbBridgeCarriesAPairingThroughItsLocalPort() {
            var server = Stubs.Server;
            var codes = new BlockingCollection<string>();
            UsbBridge usb = new UsbBridge { UpstreamHost = "relay.example", UpstreamPort = 443, LocalPort = 17801 };
            Assert.True(usb.Start());
            // An empty account token still gets the relay a pairing code.
            RelayClient relay = Host("", codes, new BlockingCollection<string>());
            relay.Start();
            try {
                string code;
                Assert.True(codes.TryTake(out code, 15000));
                using (StubTablet tablet = new StubTablet("127.0.0.1", usb.LocalPort)) {
                    Assert.Equal("PAIRED", tablet.Join(code));
                    Stubs.WaitFor(() => relay.IsPaired, "配对");
                    relay.SendFrame(1, new byte[] { 0xFF, 0xD8, 7 });
                    byte type;
                    Assert.Equal(new byte[] { 0xFF, 0xD8, 7 }, tablet.ReadFrame(out type));
                }
            } finally { relay.Stop(); usb.Stop(); }
        }
    }
}
