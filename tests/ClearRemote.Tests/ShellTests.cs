/*
 * Checks the host shell without a live connection. It covers settings that round-trip through
 * settings.txt, a file that cannot be parsed and is never overwritten, a password that cannot be
 * decrypted and is kept, and connection history kept newest first. It also covers the main
 * window's controls and port switch, licence refusal, log forwarding, the single-instance claim,
 * tick arithmetic across the wrap, and HKDF output. Settings tests use fresh temp folders from
 * NewFolder; tests that call AppSettings.Load or build a MainForm share the user settings file.
 * Controls are found by walking the control tree with All, and protected handlers are called by
 * reflection because most forms are never shown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tests share one X screen (pointer, keyboard, focus, clipboard) and one settings file: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClearRemote.Tests
{
    // Settings go to $XDG_CONFIG_HOME (test.runsettings points it at /tmp); WinForms needs a display (xvfb-run).
    [Collection("user settings file")]   // ServiceTests and ViewerTests save the same file
    public class ShellTests
    {
        /// <summary>
        /// Each call gives a new, empty folder named with a GUID, so settings files from different
        /// tests or runs never meet.
        /// </summary>
        static string NewFolder()
        {
            string d = Path.Combine(Path.GetTempPath(), "cr-shell-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static T[] All<T>(Control parent) where T : Control
        {
            // Walks depth first: each child is yielded if it is a T, then all of its descendants,
            // so controls nested in panels, cards and tab pages are found too.
            return parent.Controls.Cast<Control>().SelectMany(c => (c is T ? new[] { (T)c } : new T[0]).Concat(All<T>(c))).ToArray();
        }

        [Fact]
        public void SettingsSurviveARestart()
        {
            string dir = NewFolder();
            // Each setting is stored with a value that differs from what the test later checks as
            // a default, so a round trip that drops a field shows up as a failed assert.
            var s = new AppSettings { Port = 15101, AcceptConnections = true, AllowInput = false, AllowFileTransfer = false, StartWithWindows = true, UpdateFolder = @"\\srv\upd", StartMinimized = true };
            string generated = Crypto.GeneratePassword(10);
            s.SetPassword(generated);
            s.SetWebPassword("web pass");
            s.MonitorWindows[AppSettings.MonitorWindowKey("pc1", 2)] = new Rectangle(-5, 6, 700, 800);
            s.SaveTo(dir, false);
            // The generated password must not appear in plain text in the saved file.
            Assert.DoesNotContain(generated, File.ReadAllText(Path.Combine(dir, "settings.txt")));

            var r = AppSettings.LoadFrom(dir);
            Assert.False(r.Unreadable);
            Assert.Equal(15101, r.Port);
            Assert.Equal(generated, r.Password);
            Assert.Equal("web pass", r.WebPassword);
            // AllowClipboard was never set, so this assert expects it to come back as true.
            Assert.True(r.AcceptConnections && r.AllowClipboard && r.StartWithWindows);
            Assert.False(r.AllowInput || r.AllowFileTransfer || r.StartMinimized);
            // When UpdateFolder is set, EffectiveUpdateFolder is expected to return it unchanged.
            Assert.Equal(@"\\srv\upd", r.EffectiveUpdateFolder);
            // The lookup uses "PC1 " while the save used "pc1", so it succeeds only if
            // MonitorWindowKey gives both the same key, ignoring case and the trailing space.
            Assert.Equal(new Rectangle(-5, 6, 700, 800), r.MonitorWindows[AppSettings.MonitorWindowKey("PC1 ", 2)]);
        }

        [Fact]
        public void UnreadableFileIsNeitherUsedNorOverwritten()
        {
            string dir = NewFolder(), path = Path.Combine(dir, "settings.txt");
            // A port that cannot be parsed as a number makes the whole file count as unreadable.
            File.WriteAllText(path, "Port\tabc\r\n");
            var s = AppSettings.LoadFrom(dir);
            Assert.True(s.Unreadable);
            // An unreadable file leaves every value at its default, for example the port 55510.
            Assert.Equal(55510, s.Port);
            // Saving settings that came from an unreadable file throws instead of writing, so the
            // file keeps the bytes asserted next.
            Assert.Throws<IOException>(() => s.SaveTo(dir, true));
            Assert.Equal("Port\tabc\r\n", File.ReadAllText(path));
        }

        [Fact]
        public void PasswordThatDoesNotDecryptIsFlaggedAndKept()
        {
            // The blob is valid base64 but does not decrypt as a password, so only the password is
            // flagged and the other values still load.
            string dir = NewFolder(), blob = Convert.ToBase64String(new byte[64]);
            File.WriteAllText(Path.Combine(dir, "settings.txt"), "Port\t0\r\nPassword\t" + blob + "\r\n");
            var s = AppSettings.LoadFrom(dir);
            Assert.True(s.PasswordUnreadable);
            Assert.Equal("", s.Password);
            Assert.Equal(55510, s.Port);   // out of range: default
            s.SaveTo(dir, false);
            // Saving writes the undecryptable blob back unchanged instead of replacing it with the
            // empty password that was loaded.
            Assert.Contains("Password\t" + blob, File.ReadAllText(Path.Combine(dir, "settings.txt")));
            // Setting any password, even an empty one, clears the unreadable flag.
            s.SetPassword("");
            Assert.False(s.PasswordUnreadable);
        }

        [Fact]
        public void RememberProfilePutsTheHostFirstOnceAndSaves()
        {
            var s = new AppSettings();
            s.RememberProfile("pc-a", 1000, "x");
            s.RememberProfile("pc-b", 1001, "y");
            // " PC-A " matches "pc-a" ignoring case and surrounding spaces. That profile moves to
            // the front with the new port and password, and its host takes the trimmed spelling of
            // the latest call, so the list keeps two entries, not three.
            s.RememberProfile(" PC-A ", 1002, "z");
            // Load reads the default settings file, so this passes only if each RememberProfile
            // call saved it.
            var r = AppSettings.Load();
            Assert.Equal(new[] { "PC-A", "pc-b" }, r.Profiles.Select(p => p.Host));
            Assert.Equal(1002, r.Profiles[0].Port);
            Assert.Equal("z", r.Profiles[0].Password);
        }

        [Fact]
        public void MainWindowHasFourTabsCardsAndTheAcceptSwitch()
        {
            var services = new HostServices { Settings = new AppSettings { AcceptConnections = true } };
            using (var form = new MainForm(services))
            {
                // Exactly one TabControl must exist, and it must have four pages.
                Assert.Equal(4, All<TabControl>(form).Single().TabCount);
                Assert.NotEmpty(All<Card>(form));
                // The single ToggleSwitch is the accept switch, and it starts checked because
                // AcceptConnections was true.
                Assert.True(All<ToggleSwitch>(form).Single().Checked);
            }
        }

        [Fact]
        public void PortApplyListensOnlyWhileAccepting()
        {
            using (var form = new MainForm(new HostServices { Settings = new AppSettings { Port = 15102 } }))
            {
                Button apply = All<Button>(form).Single(b => b.Text == "ポートを適用");
                // The port box is the one NumericUpDown that shares a parent with the apply
                // button.
                apply.Parent.Controls.OfType<NumericUpDown>().Single().Value = 15103;
                typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(apply, new object[] { EventArgs.Empty });   // PerformClick needs a shown form
                // Accepting is off, so applying the port must not start a listener, and the
                // connection is refused.
                Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient("127.0.0.1", 15103).Close());
                ToggleSwitch accept = All<ToggleSwitch>(form).Single();
                // Turning the switch on must listen on the port just applied (15103), not on the
                // port from settings (15102); the finally block turns it off again so the port is
                // freed for later tests.
                accept.Checked = true;
                try { new System.Net.Sockets.TcpClient("127.0.0.1", 15103).Close(); }
                finally { accept.Checked = false; }
            }
        }

        [Fact]
        public void HistoryMenuRemovesOneProfile()
        {
            var services = new HostServices();
            services.Settings.Profiles.Add(new ConnectionProfile { Host = "one" });
            services.Settings.Profiles.Add(new ConnectionProfile { Host = "two" });
            using (var form = new MainForm(services))
            {
                // The history box is the first ComboBox that has a context menu.
                ContextMenuStrip menu = All<ComboBox>(form).First(c => c.ContextMenuStrip != null).ContextMenuStrip;
                // OnOpening is raised by hand because the menu is never shown; the test expects
                // the "履歴から削除" item and its submenu to be there afterwards.
                typeof(ToolStripDropDown).GetMethod("OnOpening", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { new CancelEventArgs() });
                var forgetOne = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "履歴から削除");
                // The first submenu entry stands for the first profile, "one". Clicking it must
                // remove that profile in memory and in the saved file.
                forgetOne.DropDownItems[0].PerformClick();
                Assert.Equal("two", services.Settings.Profiles.Single().Host);
                Assert.Equal("two", AppSettings.Load().Profiles.Single().Host);
            }
        }

        [Fact]
        public void MadeUpLicenceKeyIsRefusedWithItsReason()
        {
            string path = Path.Combine(NewFolder(), "made-up.key");
            // Has the header, footer and fields of a licence, but its signature cannot verify.
            File.WriteAllText(path, "-----BEGIN CLEARREMOTE LICENSE-----\nproduct: ClearRemote\nname: x\nkind: personal\nsig: AAAA\n-----END CLEARREMOTE LICENSE-----\n");
            string error;
            License lic = License.Install(path, out error);
            Assert.False(lic.IsPro);
            // Install reports the same problem text that Parse finds for the file, and installs
            // nothing, so no file appears at InstallPath.
            Assert.Equal(License.Parse(File.ReadAllText(path)).Problem, error);
            Assert.StartsWith("署名が正しくありません", error);
            Assert.False(File.Exists(License.InstallPath));
        }

        [Fact]
        public void LogLinesReachTheLogTabAsWritten()
        {
            using (var form = new MainForm(new HostServices()))
            {
                // The form is shown so the log tab's text box gets a window handle.
                form.Show();
                Log.Write("shell-test-line");
                var until = DateTime.UtcNow.AddSeconds(8);
                while (!All<TextBox>(form).Any(t => t.Text.Contains("shell-test-line")) && DateTime.UtcNow < until) Application.DoEvents();
                Assert.Contains(All<TextBox>(form), t => t.ReadOnly && t.Text.Contains("shell-test-line"));
            }
        }

        [Fact]
        public void SecondClaimOfTheSingleInstanceFails()
        {
            // The first claim succeeds and a second claim in the same process fails; Release in
            // finally lets later tests and runs claim again.
            Assert.True(SingleInstance.TryClaim());
            try { Assert.False(SingleInstance.TryClaim()); }
            finally { SingleInstance.Release(); }
        }

        [Fact]
        public void TicksWithinHoldsAcrossTheWrap()
        {
            // The first argument is the current tick and the second the earlier one. (int.MinValue
            // + 5) - (int.MaxValue - 4) wraps to 10, and 10 is within 100.
            Assert.True(Ticks.Within(int.MinValue + 5, int.MaxValue - 4, 100));   // 10 ms across the wrap
            // The same 10 ms fails against a limit of 10, so the limit itself counts as outside.
            Assert.False(Ticks.Within(int.MinValue + 5, int.MaxValue - 4, 10));
            // 100 - 200 is -100, which is negative, so an earlier tick later than now is never
            // within.
            Assert.False(Ticks.Within(100, 200, 1000));                             // since is in the future
        }

        [Fact]
        public void HkdfMatchesRfc5869TestCase3()
        {
            byte[] ikm = Enumerable.Repeat((byte)0x0b, 22).ToArray();
            string expected = "8da4e775a563c18f715f802a063c5a31b8a11f5c5ee1879ec3454e5f3c738d2d9d201395faa4b61a96c8";
            // Empty salt and info give the known 42-byte output, compared as lowercase hex without
            // dashes.
            Assert.Equal(expected, BitConverter.ToString(Crypto.Hkdf(ikm, new byte[0], "", 42)).Replace("-", "").ToLowerInvariant());
            // Null salt and info must give the same output as empty ones.
            Assert.Equal(expected, BitConverter.ToString(Crypto.Hkdf(ikm, null, null, 42)).Replace("-", "").ToLowerInvariant());
        }
    }
}
