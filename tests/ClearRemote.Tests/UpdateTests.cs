/*
 * Checks the updater against update folders built in a temporary folder, each holding a manifest
 * and an exe. Check reads the manifest and returns a package only for a newer version with a file
 * name inside the folder; it returns null with no error when there is no manifest or the version
 * is current. The SHA-256 in the manifest is not checked by Check; it is checked when the package
 * is staged. Swap puts the new exe in place, keeps the old one as .bak, and puts the old one back
 * if a step fails. Two tests run the update request through a live listener and through MainForm,
 * on ports 15881 and 15882.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ClearRemote.Tests
{
    // 更新フォルダ（clearremote-update.txt と exe）を一時フォルダに作って確かめる。ポートは 15881-15882。
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own update folder;
        /// Dispose deletes it and ignores errors such as a file still in use.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "cr-update-" + Guid.NewGuid().ToString("N"));

        public UpdateTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        // 更新フォルダに exe と更新ファイルを置く（sha を渡さなければ exe の SHA-256）
        string Publish(string version, string exeText, string sha = null, string file = "ClearRemote.exe")
        {
            // The exe is always written as ClearRemote.exe; the file argument changes only the
            // name written in the manifest.
            string exe = Path.Combine(dir, "ClearRemote.exe");
            File.WriteAllText(exe, exeText);
            // The manifest has one "key: value" line each for version, file and sha256.
            File.WriteAllText(Path.Combine(dir, Updater.ManifestName),
                "version: " + version + "\r\nfile: " + file + "\r\nsha256: " + (sha ?? FileService.Sha256Of(exe)) + "\r\n");
            return exe;
        }

        [Fact]
        public void FolderWithoutManifestHasNoUpdate()
        {
            string error;
            // A folder without a manifest is not an error: there is no package and no error text.
            Assert.Null(Updater.Check(dir, out error));
            Assert.Null(error);
            Assert.False(Updater.HasManifest(dir));
        }

        [Fact]
        public void SameVersionIsCurrent()
        {
            Publish(AppInfo.Version, "same");
            string error;
            // A manifest with the running version gives no package, yet HasManifest still sees the
            // file.
            Assert.Null(Updater.Check(dir, out error));
            Assert.Null(error);
            Assert.True(Updater.HasManifest(dir));
        }

        [Fact]
        public void ExeNotMatchingTheManifestIsRefusedAndNothingIsReplaced()
        {
            // The exe's content does not match the sha256 of 64 zeros in the manifest.
            Publish("99.0", "tampered", new string('0', 64));
            string error, why;
            UpdatePackage package = Updater.Check(dir, out error);
            // Check accepts this package; the hash mismatch is found only by StageAndLaunch.
            Assert.Null(error);
            string before = FileService.Sha256Of(Updater.CurrentExePath);

            // The staging step refuses with NotReady and names SHA-256 in its reason; the running
            // exe keeps its hash and no .bak is made.
            Assert.Equal(UpdateResult.NotReady, Updater.StageAndLaunch(package, out why));
            Assert.Contains("SHA-256", why);
            Assert.Equal(before, FileService.Sha256Of(Updater.CurrentExePath));
            Assert.False(File.Exists(Updater.CurrentExePath + ".bak"));
        }

        [Fact]
        public void NewerVersionReplacesTheExeAndKeepsTheOldOneAsBak()
        {
            Publish("99.0", "new version");
            string error;
            UpdatePackage package = Updater.Check(dir, out error);
            Assert.Equal(new Version(99, 0), package.Version);

            string installed = Path.Combine(dir, "installed", "ClearRemote.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(installed));
            File.WriteAllText(installed, "old version");
            Assert.True(Updater.Swap(package.ExePath, installed, out error), error);
            Assert.Equal("new version", File.ReadAllText(installed));
            Assert.Equal("old version", File.ReadAllText(installed + ".bak"));
            // After a successful swap the new content is in place, the old content is in .bak, and
            // no .new file is left behind.
            Assert.False(File.Exists(installed + ".new"));
        }

        [Fact]
        public void AFailedSwapPutsTheOldExeBack()
        {
            string staged = Publish("99.0", "new version");
            string installed = Path.Combine(dir, "installed.exe");
            File.WriteAllText(installed, "old version");
            // PhaseForTest is static and is called at each named step of the swap. Throwing at
            // "replaced" makes the swap fail after the old exe was moved, and the finally block
            // clears the hook for other tests.
            UpdateSwap.PhaseForTest = phase => { if (phase == "replaced") throw new IOException("disk full"); };
            string error;
            try { Assert.False(Updater.Swap(staged, installed, out error)); }
            finally { UpdateSwap.PhaseForTest = null; }
            // The exception's message reaches the error text. The old exe is restored at its own
            // path, and the staged .new file is removed.
            Assert.Contains("disk full", error);
            Assert.Equal("old version", File.ReadAllText(installed));
            Assert.False(File.Exists(installed + ".new"));
        }

        [Fact]
        public void RemoteUpdateRequestRunsTheCheckOnTheHost()
        {
            Publish("99.0", "new version");
            PointerComfort.SuppressForTest = true;
            var services = new HostServices();
            services.Settings.AcceptConnections = true;
            services.Settings.PrivateNetworksOnly = false;
            UpdatePackage found = null;
            // The host runs the update check through the RequestUpdate delegate, so found becomes
            // set only after a viewer's request reaches it.
            services.RequestUpdate = () => { string e; found = Updater.Check(dir, out e); };
            using (var listener = new HostListener(services))
            {
                listener.Start(15881);
                using (var v = new ViewerSession())
                {
                    // Connects with an empty password and a 5000 ms timeout to the listener
                    // started just above.
                    v.Connect("127.0.0.1", 15881, "", 5000);
                    v.SendUpdateNow();
                    var until = DateTime.UtcNow.AddSeconds(8);
                    // Polls for up to 8 seconds, because the request is handled on the listener's
                    // threads.
                    while (found == null && DateTime.UtcNow < until) { Thread.Sleep(20); }
                }
            }
            // found is still null if the request never arrived.
            Assert.Equal(new Version(99, 0), found.Version);
        }

        [Fact]
        public void AnAutomaticCheckWaitsWhileABrowserIsConnected()
        {
            Publish("99.0", "new version");
            var settings = new AppSettings { Port = 15882, PrivateNetworksOnly = false, UpdateFolder = dir };
            settings.SetWebPassword("browser");
            using (var form = new MainForm(new HostServices { Settings = settings }))
            {
                ToggleSwitch accept = ServiceTests.All(form).OfType<ToggleSwitch>().Single();
                // Turning the switch on starts the listeners on port 15882, which the browser
                // login below needs.
                accept.Checked = true;
                try
                {
                    // Posting the web password to /login counts as a browser connection.
                    new System.Net.WebClient().UploadString("http://127.0.0.1:15882/login", "browser");
                    // RunUpdateCheck is private; the test expects it to find v99.0, leave it
                    // unapplied because a browser is connected, and say so in a label.
                    typeof(MainForm).GetMethod("RunUpdateCheck", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { false, false });
                    Assert.Contains(ServiceTests.All(form).OfType<Label>(), l => l.Text == "v99.0 があります。接続が終わってから適用します。");
                }
                finally { accept.Checked = false; }
            }
        }

        [Fact]
        public void VersionsAreComparedAsNumbersInFourParts()
        {
            Assert.True(Updater.IsNewer(new Version(1, 18, 1), "1.18.0"));
            // A fourth part of 1 counts as newer.
            Assert.True(Updater.IsNewer(new Version(1, 18, 0, 1), "1.18.0"));
            Assert.False(Updater.IsNewer(new Version(1, 18, 0, 0), "1.18.0"));
            // Parts compare as numbers: 9 is less than 18, so 1.9 is older even though "9" sorts
            // after "1" as text.
            Assert.False(Updater.IsNewer(new Version(1, 9), "1.18.0"));
        }

        [Fact]
        public void ManifestCannotNameAFileOutsideItsFolder()
        {
            // The manifest names a file with a parent-folder step. Check rejects it with no
            // package and an error that names the manifest file.
            Publish("99.0", "x", null, @"..\evil.exe");
            string error;
            Assert.Null(Updater.Check(dir, out error));
            Assert.Contains(Updater.ManifestName, error);
        }
    }
}
