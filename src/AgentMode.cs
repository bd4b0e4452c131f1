/*
 * Runs the program as a Windows service and talks to the user-side process only through files in
 * the control subfolder of the shared folder. RunService loads settings and the license from the
 * shared folder and hands an Agent to ServiceBase.Run. The Agent starts the listener on start,
 * then does everything else from a one-second timer: it applies disconnect requests, rewrites the
 * session list and state file, relays copied files from the clipboard helper and takes update
 * requests. PrepareService is the elevated path that copies the current user's settings and
 * license into the shared folder and restarts the service. The timer callback and End share one
 * lock, so no tick's work overlaps shutdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace ClearRemote
{
    // 最高権限モード：SYSTEM のサービスとして、共有フォルダの設定で待ち受ける。
    // 画面（利用者の権限）とは control\ のファイルでやりとりする（接続の一覧・切断の依頼・受付状態・クリップボード・更新）。
    internal static class AgentMode
    {
        public const string ServiceSwitch = "-service";
        public const string PrepareSwitch = "-prepareservice";
        public const string RestartSwitch = "-restartservice";   // 更新の入れ替え役が、入れ替えたあとにサービスを立て直す

        /// <summary>
        /// Every file exchanged with the user-side process lives here. The path is recomputed from
        /// ServiceControl.SharedFolder on each access.
        /// </summary>
        static string ControlFolder { get { return Path.Combine(ServiceControl.SharedFolder, "control"); } }

        /// <summary>サービスが受け持っている接続の一覧（1行1接続、TAB区切り6項目）。接続がなければ無い。</summary>
        public static string SessionsFile { get { return Path.Combine(ControlFolder, "sessions.tsv"); } }

        /// <summary>画面からの切断の依頼（接続元のアドレス:ポート、またはアドレスだけ）。</summary>
        public static string DisconnectFile { get { return Path.Combine(ControlFolder, "disconnect.txt"); } }

        /// <summary>受付中かどうかと設定の指紋。ServiceControl が読む。</summary>
        internal static string StateFile { get { return Path.Combine(ControlFolder, "agent-state.txt"); } }

        /// <summary>
        /// Location of the loaded assembly. RelayClipboardFiles starts this same executable with
        /// the helper switch in the signed-in user's session.
        /// </summary>
        static string ExePath { get { return typeof(AgentMode).Assembly.Location; } }

        /// <summary>サービスの接続の相手のアドレス（ポートなし）。</summary>
        public static IEnumerable<string> ConnectedAddresses()
        {
            var addresses = new List<string>();
            // Any failure while reading returns the addresses collected so far instead of
            // throwing. That covers a file locked mid-replace or a malformed line.
            try
            {
                if (!File.Exists(SessionsFile)) { return addresses; }
                foreach (string line in File.ReadAllLines(SessionsFile, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    // Lines with fewer than six tab-separated fields are skipped. Only field 0,
                    // the source endpoint, is used here.
                    if (f.Length < 6) { continue; }
                    string address = NetInfo.AddressOf(f[0]);
                    // Entries whose address part comes back empty are left out of the result.
                    if (!string.IsNullOrEmpty(address)) { addresses.Add(address); }
                }
            }
            catch { }
            return addresses;
        }

        /// <summary>一覧の1行：接続元、開始（UTC、"o"）、fps、送った量（バイト）、画質、保護（"1" 認証あり／"0"／"web"）。</summary>
        internal static string SessionLine(string source, DateTime startedUtc, string fps, long bytesSent, string quality, string protection)
        {
            // Field order is source, start, fps, bytes, quality, protection, so ConnectedAddresses
            // reads the source as field 0. The start time is converted to UTC before round-trip
            // "o" formatting, and the byte count uses the invariant culture, so the text doesn't
            // depend on the service's locale.
            return string.Join("\t", source, startedUtc.ToUniversalTime().ToString("o"), fps,
                bytesSent.ToString(CultureInfo.InvariantCulture), quality, protection);
        }

        /// <summary>切断の依頼がこの接続を指しているか。依頼はアドレス:ポートか、アドレスだけ（合せ鏡から抜けるとき）。</summary>
        internal static bool IsNamed(string endpoint, string request)
        {
            // An empty value on either side never matches, so an empty disconnect file stops
            // nothing.
            if (string.IsNullOrEmpty(endpoint) || string.IsNullOrEmpty(request)) { return false; }
            if (string.Equals(endpoint, request, StringComparison.OrdinalIgnoreCase)) { return true; }
            bool bare = NetInfo.AddressOf(request) == request;
            return bare && string.Equals(NetInfo.AddressOf(endpoint), request, StringComparison.OrdinalIgnoreCase);
        }

        // ──────────────── サービスの入口（Program から） ────────────────

        internal static void RunService()
        {
            // Must be set before anything reads AppSettings.Folder, because it redirects the
            // folder, and so the Load below, to the shared folder.
            AppSettings.ServiceMode = true;
            // Any failure is ignored here; later writes into the folder will fail on their own.
            try { Directory.CreateDirectory(ServiceControl.SharedFolder); } catch { }
            Log.FilePath = Path.Combine(ServiceControl.SharedFolder, "agent.log");
            // Licensing.Current falls back to License.Free if Load returns null.
            Licensing.Current = License.Load();
            var services = new HostServices();
            services.Settings = AppSettings.Load();
            // Blocks until the service stops.
            ServiceBase.Run(new Agent(services));
        }

        /// <summary>-prepareservice（昇格して画面から呼ばれる）：この人の設定とライセンスをサービス用に書き、サービスを立て直す。</summary>
        internal static void PrepareService()
        {
            string folder = ServiceControl.SharedFolder;
            try
            {
                Directory.CreateDirectory(folder);
                Log.FilePath = Path.Combine(folder, "agent.log");
                // Rereads the calling user's settings and writes them with LocalMachine
                // protection, so the SYSTEM service can decrypt the passwords. SaveTo throws when
                // the user's file was unreadable. The catch then logs it and leaves the service
                // copy as it was.
                AppSettings.Load().SaveTo(folder, true);
                // Only the first existing license in search order is used. The break runs whether
                // or not a copy was made.
                foreach (string path in License.SearchPaths())
                {
                    if (!File.Exists(path)) { continue; }
                    string target = Path.Combine(folder, "license.key");
                    // Skips the copy when the license found already is the target, because copying
                    // a file onto itself fails.
                    if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) { File.Copy(path, target, true); }
                    break;
                }
                Log.Write("サービス用の設定を書きました: " + folder);
            }
            catch (Exception ex) { Log.Write("サービス用の設定を書けませんでした: " + ex.Message); }
            // Runs even if writing the settings failed. It has its own try, so a failure here
            // doesn't prevent the restart.
            try { FolderSecurity.LockDown(folder); }
            catch (Exception ex) { Log.Write("共有フォルダの権限を設定できませんでした: " + ex.Message); }
            // Restarts only an installed service, so it picks up the new settings and license on
            // its next start.
            if (ServiceControl.IsInstalled()) { RestartService(); }
        }

        internal static void RestartService()
        {
            try
            {
                using (var sc = new ServiceController(ServiceControl.Name))
                {
                    // Stop is requested only when the service isn't already stopped, because
                    // stopping a stopped service throws.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        // If the service isn't stopped within 30 seconds, WaitForStatus throws.
                        // The catch below takes it, and Start is never attempted.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception ex) { Log.Write("サービスを立て直せませんでした: " + ex.Message); }
        }

        // ──────────────── サービス本体 ────────────────

        internal sealed class Agent : ServiceBase
        {
            readonly HostServices services;
            readonly HostListener listener;
            /// <summary>
            /// Serialises Tick against End. Tick only tries to take it, so a tick that overlaps a
            /// busy one is dropped, not queued.
            /// </summary>
            readonly object gate = new object();
            /// <summary>
            /// Null once End has run. Tick checks it inside the lock so it does no work after
            /// shutdown.
            /// </summary>
            Timer timer;
            /// <summary>
            /// Environment.TickCount at the last helper launch. Together with helperTried, it
            /// limits relaunching the clipboard helper to once a minute.
            /// </summary>
            int helperTick;
            bool helperTried;

            public Agent(HostServices services)
            {
                ServiceName = ServiceControl.Name;
                this.services = services;
                listener = new HostListener(services);
                // Routes update requests raised through HostServices to RequestUpdate below.
                services.RequestUpdate = RequestUpdate;
            }

            internal HostListener Listener { get { return listener; } }

            protected override void OnStart(string[] args) { Begin(); }
            protected override void OnStop() { End(); }

            internal void Begin()
            {
                Log.Write("サービスとして動き始めました（" + AppInfo.Display + "）。設定: " + AppSettings.FilePath);
                // With connections off, the listener never starts but the timer still runs. The
                // state file then reports 0, and disconnect, clipboard and update handling carry
                // on.
                if (services.Settings.AcceptConnections) { listener.Start(services.Settings.Port); }
                else { Log.Write("このPCは接続を受け付けない設定です。"); }
                // The first tick fires at once (due time 0), then every 1000 ms on a thread-pool
                // thread.
                timer = new Timer(delegate { Tick(); }, null, 0, 1000);
            }

            internal void End()
            {
                // Waits for any running tick to finish before disposing the timer. A tick that
                // gets the lock afterwards sees timer null and returns.
                lock (gate)
                {
                    if (timer != null) { timer.Dispose(); timer = null; }
                    listener.Dispose();
                    // Leaves no stale session list or accepting state behind once stopped.
                    TryDelete(SessionsFile);
                    TryDelete(StateFile);
                }
                Log.Write("サービスを止めました。");
            }

            // 1秒ごと：切断の依頼、接続の一覧と受付状態、クリップボードの受け渡し、更新の依頼
            readonly string fingerprintSalt = BitConverter.ToString(Crypto.Random(16)).Replace("-", "");

            internal void Tick()
            {
                // If the previous tick or End holds the gate, this tick is skipped instead of
                // waiting.
                if (!Monitor.TryEnter(gate)) { return; }
                // An exception in any step skips the remaining steps of this tick only; the next
                // second runs them all again.
                try
                {
                    // End may have run between the timer firing and this tick taking the lock.
                    if (timer == null) { return; }
                    ObeyDisconnect();
                    WriteSessions();
                    // The state file has three CRLF-terminated lines. First is "1" only when the
                    // listener is running and settings accept connections, otherwise "0". Then
                    // comes the settings fingerprint, then the salt it was computed with.
                    WriteAtomically(StateFile, (listener.IsRunning && services.Settings.AcceptConnections ? "1" : "0") + "\r\n"
                        + ServiceControl.Fingerprint(services.Settings, fingerprintSalt) + "\r\n" + fingerprintSalt + "\r\n");
                    RelayClipboardFiles();
                    TakeUpdate();
                }
                catch (Exception ex) { Log.Write("サービスの見回りで失敗: " + ex.Message); }
                finally { Monitor.Exit(gate); }
            }

            void ObeyDisconnect()
            {
                if (!File.Exists(DisconnectFile)) { return; }
                // The BOM, spaces, tabs and line breaks are trimmed from both ends of the request.
                string request = File.ReadAllText(DisconnectFile, Encoding.UTF8).Trim('\uFEFF', ' ', '\t', '\r', '\n');
                // Deleted right after reading, so each request is acted on once even if it matches
                // no connection.
                File.Delete(DisconnectFile);
                int stopped = 0;
                // Native and browser sessions are both matched by the same IsNamed rule.
                foreach (HostSession s in listener.Sessions)
                {
                    if (IsNamed(s.RemoteEndpoint, request)) { s.Stop(); stopped++; }
                }
                foreach (WebSession w in listener.WebSessions)
                {
                    if (IsNamed(w.RemoteEndpoint, request)) { w.Stop(); stopped++; }
                }
                Log.Write(string.Format("切断の依頼（{0}）で {1} 件の接続を切りました", request, stopped));
            }

            void WriteSessions()
            {
                var text = new StringBuilder();
                // One line per session in the SessionLine format. Native sessions report fps,
                // their quality label, and "1" or "0" for password protection.
                foreach (HostSession s in listener.Sessions)
                {
                    text.Append(SessionLine(s.RemoteEndpoint, s.StartedAtUtc, s.Fps.ToString(CultureInfo.InvariantCulture),
                        s.BytesSent, s.QualityLabel, s.PasswordProtected ? "1" : "0")).Append("\r\n");
                }
                foreach (WebSession w in listener.WebSessions)
                {
                    // Browser sessions have no fps, so "-" is written, with a fixed quality label
                    // and protection "web".
                    text.Append(SessionLine(w.RemoteEndpoint, w.StartedAtUtc, "-", w.BytesSent, "ブラウザ", "web")).Append("\r\n");
                }
                // With no sessions the file is removed, not left empty, keeping the rule that no
                // file means no connections.
                if (text.Length == 0) { TryDelete(SessionsFile); }
                else { WriteAtomically(SessionsFile, text.ToString()); }
            }

            // 依頼役（サインインしている人の権限）がコピーしたファイルを、接続先へ流す。いなければ1分ごとに立て直す
            void RelayClipboardFiles()
            {
                // A pending file offer from the helper is handed to HostServices.
                ClipboardFileOffer offer = ClipboardRelay.TakeOffer();
                if (offer != null) { services.RaiseClipboardFilesCopied(offer); }
                int now = Environment.TickCount;
                // Relaunches only when the helper isn't alive and either no launch was tried yet
                // or the last try is more than 60000 ms ago per Ticks.Within.
                if (ClipboardRelay.HelperIsAlive() || (helperTried && Ticks.Within(now, helperTick, 60000))) { return; }
                helperTried = true;
                helperTick = now;
                // Starts this executable with ClipboardRelay.HelperSwitch in the signed-in user's
                // session, then records the time so the next minute's ticks leave it be.
                SessionLauncher.StartAsSignedInUser(ExePath, ClipboardRelay.HelperSwitch);
            }

            // 接続先からの「更新して」：画面と同じく更新フォルダを見て、新しければサービスの入れ替えに回す
            void RequestUpdate()
            {
                // The configured update folder, or the updater's default when it is blank.
                string folder = services.Settings.EffectiveUpdateFolder, error;
                UpdatePackage package = Updater.Check(folder, out error);
                // Without a package, logs Check's error if it gave one, otherwise a note that no
                // newer version is in that folder.
                if (package == null) { Log.Write(error ?? "更新の依頼: 新しい版はありません（" + folder + "）"); return; }
                // Staging only queues the package. TakeUpdate picks it up on a later tick.
                if (!Updater.StageForService(package, folder, out error)) { Log.Write("更新の依頼: 用意できませんでした: " + error); }
            }

            // 画面（または RequestUpdate）が置いた更新の依頼：照合できたら入れ替え役を立て、サービスを止める
            void TakeUpdate()
            {
                string error;
                // Null means no request to act on, and the error is then ignored.
                UpdatePackage package = Updater.TakeServiceRequest(out error);
                if (package == null) { return; }
                // The replacer is started with RestartSwitch, so it brings the service back after
                // swapping. If the launch fails, the service keeps running the current version.
                if (!Updater.LaunchFinish(package.ExePath, package.Version, RestartSwitch, out error)) { Log.Write(error); return; }
                Log.Write("v" + package.Version + " に入れ替えるため、サービスを止めます。");
                Stop();
            }
        }

        // 一時ファイルに書いてから置き換える。画面がちょうど読んでいて置き換えられなければ、次の回に書く
        static void WriteAtomically(string path, string text)
        {
            // Creates the control folder on first write, so callers need not.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A fixed temp name in the same folder as the target. File.Replace requires both on
            // the same volume.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, Encoding.UTF8);
            // Only IOException is swallowed, leaving the .tmp to be overwritten next time; other
            // exceptions reach Tick's catch.
            try
            {
                // Replace swaps the new contents in as a whole, so a reader sees the old or the
                // new file, never a half-written one. The first write has no target yet, so it
                // uses Move.
                if (File.Exists(path)) { File.Replace(tmp, path, null); }
                else { File.Move(tmp, path); }
            }
            catch (IOException) { }
        }

        static void TryDelete(string path)
        {
            // Best effort: any failure is ignored.
            try { if (File.Exists(path)) { File.Delete(path); } } catch { }
        }
    }
}
