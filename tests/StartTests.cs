/*
 * Checks which panel MainForm opens on. With an empty AppData it shows the login panel. With a
 * cached login and a saved server it shows a pairing code, the switch-account button and the
 * server address instead. Find walks the control tree depth-first, Shows matches text on visible
 * controls, and Application.DoEvents pumps messages so the form can update while the test waits.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Tuoping.Tests {
    public class StartTests {
        private static Control Find(Control root, Func<Control, bool> match) {
            if (match(root)) return root;
            foreach (Control c in root.Controls) {
                Control found = Find(c, match);
                if (found != null) return found;
            }
            return null;
        }

        private static bool Shows(Form f, string text) {
            // Visible reads false for a control whose parent is hidden, so controls on a panel
            // that is not showing do not count.
            return Find(f, c => c.Text == text && c.Visible) != null;
        }

        [Fact]
        public void OpensOnLoginWithoutCacheAndOnThePairingCodeWithOne() {
            var server = Stubs.Server;
            string dir = Stubs.FreshAppData();
            using (MainForm f = new MainForm()) {
                f.Show();
                Application.DoEvents();
                Assert.True(Shows(f, "登录"));
                Assert.False(Shows(f, "切换账号"));
                f.Close();
            }
            string error;
            // Register returns the new AccountInfo, which is cached as it is, so the next MainForm
            // starts logged in.
            AccountStore.Save(AccountApi.Register("start" + Guid.NewGuid().ToString("N").Substring(0, 8), "pw", out error));
            UpdateChecker.WriteServerSettings("relay.example", 443);
            using (MainForm f = new MainForm()) {
                f.Show();
                // The code label only appears after the relay answers, so DoEvents runs inside the
                // wait to keep the form's message queue moving.
                Stubs.WaitFor(() => { Application.DoEvents(); return Find(f, c => Regex.IsMatch(c.Text, "^[0-9]{6}$") && c.Visible) != null; }, "配对码");
                Assert.True(Shows(f, "切换账号"));
                Assert.True(Shows(f, "relay.example:443"));
                Assert.False(Shows(f, "登录"));
                f.Close();
            }
        }
    }
}
