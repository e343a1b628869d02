/*
 * Checks account handling end to end. AccountApi register and login calls go to the server started
 * through Stubs.Server, and a failure shows as null plus a Chinese message in the out parameter.
 * AccountStore and DeviceIdentity are tested against files in a fresh AppData directory. The
 * file-based tests rely on Stubs.FreshAppData having redirected XDG_CONFIG_HOME before their first
 * call.
 */
using System;
using System.IO;
using Xunit;

namespace Tuoping.Tests {
    public class AccountTests {
        [Fact]
        public void RegisterAndLoginAgainstTheServerWithItsErrors() {
            // Reading Stubs.Server starts the shared server the first time any test reads it, so
            // the API calls below have something to answer them.
            var server = Stubs.Server;
            // The random six-character suffix makes the name new on each run, because the server
            // lives for the whole test process and a repeated name would hit the duplicate-name
            // error checked a few lines down.
            string name = "用户" + Guid.NewGuid().ToString("N").Substring(0, 6), error;
            AccountInfo reg = AccountApi.Register(name, "密码1", out error);
            Assert.NotNull(reg);
            Assert.Equal(name, reg.Username);
            Assert.Equal("", error);
            Assert.Null(AccountApi.Register(name, "x", out error));
            Assert.Equal("该用户名已被注册", error);
            Assert.Null(AccountApi.Register("", "x", out error));
            Assert.Equal("用户名和密码不能为空", error);
            AccountInfo login = AccountApi.Login(name, "密码1", out error);
            Assert.NotNull(login);
            // Each successful login must issue a new token, not give back the one issued at
            // registration.
            Assert.NotEqual(reg.Token, login.Token);
            Assert.Null(AccountApi.Login(name, "密码2", out error));
            Assert.Equal("用户名或密码错误", error);
        }

        [Fact]
        public void CachedLoginIsSavedLoadedAndClearedOnSwitch() {
            Stubs.FreshAppData();
            Assert.Null(AccountStore.Load());
            AccountStore.Save(new AccountInfo { Username = "张三", Token = "t1" });
            AccountInfo back = AccountStore.Load();
            Assert.Equal("张三", back.Username);
            Assert.Equal("t1", back.Token);
            AccountStore.Clear();
            Assert.Null(AccountStore.Load());
        }

        [Fact]
        public void ACacheWithoutTokenOrUnreadableCountsAsNoLogin() {
            string dir = Path.Combine(Stubs.FreshAppData(), "Tuoping");
            Directory.CreateDirectory(dir);
            // A cache holding a username but no token must read as logged out (null). So must a
            // file that is not JSON at all, and it must not throw.
            File.WriteAllText(Path.Combine(dir, "account.json"), "{\"username\":\"张三\"}");
            Assert.Null(AccountStore.Load());
            File.WriteAllText(Path.Combine(dir, "account.json"), "{not json");
            Assert.Null(AccountStore.Load());
        }

        [Fact]
        public void DeviceIdIsKeptAndADamagedOneReplaced() {
            string file = Path.Combine(Stubs.FreshAppData(), "Tuoping", "device.id");
            string id = DeviceIdentity.GetId();
            Assert.Equal(24, id.Length);
            Assert.Equal(id, DeviceIdentity.GetId());
            // Once the stored id is overwritten with three characters, GetId must make a new
            // 24-character id and write exactly that value back to device.id.
            File.WriteAllText(file, "abc");
            string fresh = DeviceIdentity.GetId();
            Assert.NotEqual(id, fresh);
            Assert.Equal(fresh, File.ReadAllText(file));
        }
    }
}
