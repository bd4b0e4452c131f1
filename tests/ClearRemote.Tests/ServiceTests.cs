/*
 * Tests the service side of the program. AgentMode.Agent runs a listener and publishes its
 * sessions and state through files, and it acts on a disconnect-request file and an update
 * request. Further tests cover the ServiceControl and AgentMode helpers, and the MainForm controls
 * that write the autostart Run value, the firewall rule and the logon task. The collection
 * attribute keeps this class from running in parallel with the other classes that save the same
 * settings file. Tests that create shared files delete them in finally blocks. Tests that open
 * MainForm use a WinForms timer to answer or close the dialogs it raises, so those dialogs cannot
 * stop the test.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ClearRemote.Tests
{
    // サービス（AgentMode）・ServiceControl・自動起動。共有フォルダは Mono では /usr/share/ClearRemote。ポートは 15700-15799。
    [Collection("user settings file")]   // ShellTests and ViewerTests save the same %APPDATA% settings file
    public class ServiceTests
    {
        static bool WaitFor(Func<bool> done, int ms = 8000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(50); }
            return true;
        }

        [Fact]
        public void ServiceAcceptsAViewerListsItAndEndsItOnRequest()
        {
            PointerComfort.SuppressForTest = true;
            var services = new HostServices();
            services.Settings.AcceptConnections = true;
            services.Settings.PrivateNetworksOnly = false;
            services.Settings.Port = 15701;
            services.Settings.SetPassword("svc");
            using (var agent = new AgentMode.Agent(services))
            {
                // Begin starts listening on the port taken from the settings. The finally block
                // calls End even if an assertion fails.
                agent.Begin();
                try
                {
                    var viewer = new ViewerSession();
                    viewer.Connect("127.0.0.1", 15701, "svc", 5000);
                    Assert.True(WaitFor(() => File.Exists(AgentMode.SessionsFile) && File.Exists(AgentMode.StateFile)));   // one tick writes both, in turn
                    // The sessions file holds one tab-separated line per session, and its first
                    // field is the full remote endpoint.
                    string[] f = File.ReadAllLines(AgentMode.SessionsFile, Encoding.UTF8).Single().Split('\t');
                    Assert.Equal(agent.Listener.Sessions.Single().RemoteEndpoint, f[0]);
                    Assert.Equal("1", f[5]);
                    // ConnectedAddresses reports the address without its port.
                    Assert.Equal(new[] { "127.0.0.1" }, AgentMode.ConnectedAddresses());

                    bool available;
                    // While the agent runs, the published state says it is available and accepting
                    // connections. After End (checked below), available is false.
                    Assert.True(ServiceControl.PublishedAcceptsConnections(out available) && available);
                    string[] state = File.ReadAllLines(AgentMode.StateFile);
                    // The second line of the state file must equal the fingerprint computed from
                    // these settings together with the state file's third line.
                    Assert.Equal(ServiceControl.Fingerprint(services.Settings, state[2]), state[1]);

                    File.WriteAllText(AgentMode.DisconnectFile, "127.0.0.1", Encoding.UTF8);   // 合せ鏡から抜けるときの形
                    // Naming the bare address ends the session, and the agent then deletes both
                    // the sessions file and the request file.
                    Assert.True(WaitFor(() => agent.Listener.Sessions.Length == 0 && !File.Exists(AgentMode.SessionsFile)));
                    Assert.False(File.Exists(AgentMode.DisconnectFile));
                    viewer.Dispose();
                }
                finally { agent.End(); }
            }
            bool stillAvailable;
            ServiceControl.PublishedAcceptsConnections(out stillAvailable);
            Assert.False(stillAvailable);
        }

        [Fact]
        public void RemoteUpdateRequestInTheServiceIsHandedToTheSwap()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cr-svc-upd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "ClearRemote.exe");
            // The exe content is only text. The manifest gives a version, the file name and the
            // SHA-256 of that file.
            File.WriteAllText(exe, "new build");
            File.WriteAllText(Path.Combine(dir, Updater.ManifestName), "version: 9.0.0\r\nfile: ClearRemote.exe\r\nsha256: " + FileService.Sha256Of(exe) + "\r\n");
            var services = new HostServices();
            services.Settings.UpdateFolder = dir;
            using (new AgentMode.Agent(services))
            {
                services.RequestUpdate();
                string error;
                // The request made inside the agent is picked up here as a package whose version
                // and exe hash match the manifest.
                UpdatePackage package = Updater.TakeServiceRequest(out error);
                try
                {
                    Assert.Null(error);
                    Assert.Equal(new Version(9, 0, 0), package.Version);
                    Assert.Equal(FileService.Sha256Of(exe), FileService.Sha256Of(package.ExePath));
                    // the window of the same exe stands aside: it really closes instead of hiding in the tray
                    using (var form = new MainForm(new HostServices()))
                    {
                        form.Show();
                        var until = DateTime.UtcNow.AddSeconds(8);
                        // Pumps messages for up to 8 seconds until the form closes and disposes
                        // itself.
                        while (!form.IsDisposed && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
                        Assert.True(form.IsDisposed);
                    }
                }
                finally { File.Delete(Path.Combine(ServiceControl.SharedFolder, "control", "stand-aside.txt")); }
            }
        }

        [Fact]
        public void SessionsFileGivesBareAddressesAndSkipsShortRows()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AgentMode.SessionsFile));
            // Writes one valid row followed by a two-field row. Only the valid row yields an
            // address, and it comes back with its brackets and port removed.
            File.WriteAllText(AgentMode.SessionsFile,
                AgentMode.SessionLine("[fe80::1]:5000", DateTime.UtcNow, "0", 0, "自動", "0") + "\r\nbroken\trow\r\n", Encoding.UTF8);
            try { Assert.Equal(new[] { "fe80::1" }, AgentMode.ConnectedAddresses()); }
            finally { File.Delete(AgentMode.SessionsFile); }
        }

        [Fact]
        public void DisconnectRequestNamesAFullEndpointOrABareAddress()
        {
            Assert.True(AgentMode.IsNamed("10.0.0.5:50000", "10.0.0.5:50000"));
            Assert.False(AgentMode.IsNamed("10.0.0.5:50000", "10.0.0.5:50001"));
            Assert.True(AgentMode.IsNamed("10.0.0.5:50000", "10.0.0.5"));
            Assert.True(AgentMode.IsNamed("[fe80::1]:50000", "fe80::1"));
            Assert.False(AgentMode.IsNamed("10.0.0.50:50000", "10.0.0.5"));
            Assert.False(AgentMode.IsNamed("10.0.0.5:50000", ""));
        }

        [Fact]
        public void PrepareServiceWritesTheSettingsCopyIntoTheSharedFolder()
        {
            var mine = new AppSettings { Port = 15702, AcceptConnections = true };
            mine.SetPassword("copy me");
            mine.Save();
            string log = Log.FilePath;
            // Log.FilePath is put back afterwards, whatever the call did to it.
            try { AgentMode.PrepareService(); }
            finally { Log.FilePath = log; }
            AppSettings copy = AppSettings.LoadFrom(ServiceControl.SharedFolder);
            Assert.Equal(15702, copy.Port);
            Assert.True(copy.AcceptConnections);
            // The copy in the shared folder keeps the port and the accept flag, but the password
            // does not appear in it as plain text.
            Assert.DoesNotContain("copy me", File.ReadAllText(Path.Combine(ServiceControl.SharedFolder, Path.GetFileName(AppSettings.FilePath))));
        }

        [Fact]
        public void ClipboardHelperRunsAndBeatsItsHeartbeat()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ClipboardRelay.HeartbeatFile));
            File.Delete(ClipboardRelay.HeartbeatFile);
            // Starts this same assembly under mono with the helper switch. The test passes once
            // the heartbeat shows the helper alive within 20 seconds, and the helper is killed
            // either way.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(AgentMode).Assembly.Location + "\" " + ClipboardRelay.HelperSwitch) { UseShellExecute = false };
            using (Process helper = Process.Start(psi))
            {
                try { Assert.True(WaitFor(ClipboardRelay.HelperIsAlive, 20000)); }
                finally { helper.Kill(); }
            }
        }

        [Fact]
        public void AutostartBoxWritesAndRemovesTheRunValue()
        {
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            Registry.CurrentUser.CreateSubKey(runKey).Close();   // Windows にはいつもある
            using (var form = new MainForm(new HostServices()))
            {
                // Ticking the box writes the quoted exe path with -tray under the value name
                // ClearRemote, and clearing it removes the value.
                CheckBox box = All(form).OfType<CheckBox>().Single(c => c.Text == "Windows 起動時に自動で待ち受ける");
                box.Checked = true;
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runKey))
                    Assert.Equal("\"" + Application.ExecutablePath + "\" -tray", run.GetValue("ClearRemote"));
                box.Checked = false;
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(runKey))
                    Assert.Null(run.GetValue("ClearRemote"));
            }
        }

        [Fact]
        public void PrivilegeCardRegistersTheFirewallRuleAndTheLogonTask()
        {
            // netsh and schtasks.exe come from stubs/bin, as the start command puts them on PATH
            string state = Path.Combine(Path.GetTempPath(), "cr-stubs-" + Guid.NewGuid().ToString("N"));
            string bin = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(AgentMode).Assembly.Location), "../../../../../stubs/bin"));
            Environment.SetEnvironmentVariable("STUB_STATE", state);
            // The stubs record their effects under STUB_STATE. PATH uses ':' as its separator
            // here, and the stub folder goes first so it wins over any real tool.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            string task = Path.Combine(state, "tasks", "ClearRemote (管理者)");
            using (var form = new MainForm(new HostServices()))
            using (var answer = new System.Windows.Forms.Timer { Interval = 200 })
            {
                // answers each message box the buttons raise (the switch-now question with No)
                answer.Tick += delegate { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) if (f != form) f.Close(); };
                answer.Start();
                form.Show();
                // Selects the tab that holds the button before returning it, so the click happens
                // on the page that is showing.
                Button Named(string text)
                {
                    Button b = All(form).OfType<Button>().Single(c => c.Text == text);
                    All(form).OfType<TabControl>().Single().SelectedTab = All(form).OfType<TabPage>().Single(p => p.Contains(b));
                    return b;
                }

                Named("ファイアウォールに登録").PerformClick();
                Assert.Contains(All(form).OfType<Label>(), l => l.Text.StartsWith("ファイアウォール: ✓ 登録済み"));
                // a rule left by an exe elsewhere is set anew by the next press
                string rule = Path.Combine(state, "firewall", "ClearRemote");
                // Points the saved rule at another program path. The next press must register the
                // rule again with the current path.
                File.WriteAllText(rule, File.ReadAllText(rule).Replace("program=/", "program=/elsewhere/"));
                Named("ファイアウォールに登録").PerformClick();
                Assert.Contains(All(form).OfType<Label>(), l => l.Text.StartsWith("ファイアウォール: ✓ 登録済み"));
                Assert.DoesNotContain("/elsewhere/", File.ReadAllText(rule));
                // The administrator button creates the logon task, and the standard-user button
                // removes it.
                Named("管理者権限").PerformClick();
                Assert.True(File.Exists(task));
                Named("一般ユーザ").PerformClick();
                Assert.False(File.Exists(task));
            }
        }

        internal static Control[] All(Control parent)
        {
            // Flattens the whole control tree depth-first, listing each control before its
            // children.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray();
        }

        [Fact]
        public void ExeInAUserFolderOrMissingCannotBeAService()
        {
            // A missing exe gets a reason, and so does an exe under the user's profile, whose
            // reason mentions the user's folder. An exe in /tmp gets null, meaning it can be a
            // service.
            Assert.NotNull(ServiceControl.WhyExeCannotBeAService("/nonexistent/ClearRemote.exe"));
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "cr-svc-test.exe");
            File.WriteAllText(home, "");
            try { Assert.Contains("ユーザーのフォルダ", ServiceControl.WhyExeCannotBeAService(home)); }
            finally { File.Delete(home); }
            string local = Path.Combine("/tmp", "cr-svc-test.exe");
            File.WriteAllText(local, "");
            try { Assert.Null(ServiceControl.WhyExeCannotBeAService(local)); }
            finally { File.Delete(local); }
        }

        [Fact]
        public void InstallCommandRegistersRewritesSettingsAndStarts()
        {
            // The command is one cmd /s /c string. It registers the service with the quoted exe
            // path and -service, runs the exe with -prepareservice, and ends by starting the
            // service.
            string script = ServiceControl.InstallCommand(@"C:\Clear Remote\ClearRemote.exe");
            Assert.StartsWith("/s /c \"", script);
            Assert.Contains("binPath= \"\\\"C:\\Clear Remote\\ClearRemote.exe\\\" -service\"", script);
            Assert.Contains("\"C:\\Clear Remote\\ClearRemote.exe\" -prepareservice", script);
            Assert.EndsWith("sc start ClearRemote\"", script);
        }

        [Fact]
        public void OnlySystemAndAdministratorsAreTrustedOwners()
        {
            // S-1-5-18 is LocalSystem and S-1-5-32-544 is the Administrators group, so both are
            // trusted. S-1-5-32-545, the Users group, is not, and neither is null.
            Assert.True(FolderSecurity.IsTrustedOwner(new SecurityIdentifier("S-1-5-18")));
            Assert.True(FolderSecurity.IsTrustedOwner(new SecurityIdentifier("S-1-5-32-544")));
            Assert.False(FolderSecurity.IsTrustedOwner(new SecurityIdentifier("S-1-5-32-545")));
            Assert.False(FolderSecurity.IsTrustedOwner(null));
        }
    }
}
