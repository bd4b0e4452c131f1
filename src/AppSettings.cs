/*
 * Loads and saves settings as a settings.txt of name<TAB>value lines, with passwords stored as
 * DPAPI-protected Base64. LoadFrom passes each line to Read. Any parse failure discards everything
 * read so far and yields defaults marked Unreadable. That flag then blocks Save and SaveTo, so a
 * broken file is never overwritten with defaults. Write serialises every field, protects passwords
 * in the scope the caller chooses (LocalMachine for the service copy), and swaps the file in
 * through a temporary file. ServiceMode, set before first use, moves the folder to the shared
 * service folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ClearRemote
{
    // 設定は Folder の settings.txt に「名前<TAB>値」の行で持つ。パスワードは DPAPI で守った Base64。
    internal sealed class AppSettings
    {
        private const string FileName = "settings.txt";

        /// <summary>サービスとして動くときに Program が立てる。設定とライセンスを共有フォルダから読む。</summary>
        internal static bool ServiceMode;

        public static string Folder
        {
            get
            {
                // In service mode this is the shared folder that PrepareService writes into;
                // otherwise it is ClearRemote under the user's roaming AppData.
                if (ServiceMode) return ServiceControl.SharedFolder;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClearRemote");
            }
        }

        public static string FilePath { get { return Path.Combine(Folder, FileName); } }

        /// <summary>
        /// Default port. LoadFrom also resets any out-of-range value to this.
        /// </summary>
        public int Port = 55510;
        public bool AcceptConnections;
        public bool AllowInput = true;
        public bool AllowClipboard = true;
        public bool AllowFileTransfer = true;
        public bool PrivateNetworksOnly = true;
        public bool StartWithWindows;
        public bool StartMinimized;   // -tray のときだけ。保存しない
        public string UpdateFolder = "";
        public bool AutoUpdate = true;
        public string LastRunVersion = "";
        public List<ConnectionProfile> Profiles = new List<ConnectionProfile>();
        public bool SplitMonitors;
        public QualityPreset Preset;
        public List<string> HiddenMonitors = new List<string>();
        public Dictionary<string, Rectangle> MonitorWindows = new Dictionary<string, Rectangle>();
        public Dictionary<string, Rectangle> ViewerWindows = new Dictionary<string, Rectangle>();
        public List<string> ViewerMaximised = new List<string>();

        private string password = "";
        private string webPassword = "";
        // 復号できなかったときは元の暗号文をそのまま書き戻す（元のアカウントなら読めることがある）
        private string unreadablePasswordBlob;

        public string Password { get { return password; } }
        public string WebPassword { get { return webPassword; } }
        /// <summary>
        /// Unreadable means the whole file failed to load. PasswordUnreadable means only the main
        /// password blob couldn't be decrypted while the rest loaded.
        /// </summary>
        public bool Unreadable { get; private set; }
        public bool PasswordUnreadable { get; private set; }

        /// <summary>
        /// A new password clears the unreadable state, so the next Write protects the new value
        /// instead of writing back the old blob. Null becomes empty.
        /// </summary>
        public void SetPassword(string value) { password = value ?? ""; PasswordUnreadable = false; unreadablePasswordBlob = null; }
        public void SetWebPassword(string value) { webPassword = value ?? ""; }

        public string EffectiveUpdateFolder
        {
            // A whitespace-only value counts as unset. A set folder is used trimmed.
            get { return !string.IsNullOrWhiteSpace(UpdateFolder) ? UpdateFolder.Trim() : Updater.DefaultFolder; }
        }

        public static string MonitorWindowKey(string remoteMachine, int monitorIndex)
        {
            // Trims and upper-cases the machine name and joins the monitor index with a TAB. For
            // example, " pc1 " and 2 give "PC1\t2". That TAB is why ReadRect splits on the last
            // tab.
            return (remoteMachine ?? "").Trim().ToUpperInvariant() + "\t" + monitorIndex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trimmed and lower-cased, so "Host" and "host " share one entry.
        /// </summary>
        public static string ViewerWindowKey(string host) { return (host ?? "").Trim().ToLowerInvariant(); }

        /// <summary>接続できた相手を履歴の先頭に置いて保存する。</summary>
        public void RememberProfile(string host, int port, string password)
        {
            host = (host ?? "").Trim();
            // Drops any earlier entry for the same host, compared trimmed and ignoring case, so
            // the host moves to the top instead of appearing twice. The new entry carries no Name.
            Profiles.RemoveAll(p => string.Equals((p.Host ?? "").Trim(), host, StringComparison.OrdinalIgnoreCase));
            Profiles.Insert(0, new ConnectionProfile { Host = host, Port = port, Password = password ?? "" });
            // Keeps at most 20 profiles by cutting the oldest from the end.
            if (Profiles.Count > 20) Profiles.RemoveRange(20, Profiles.Count - 20);
            // Saves at once; Save logs failures instead of throwing them.
            Save();
        }

        // ──────────────── 読み込み ────────────────

        public static AppSettings Load() { return LoadFrom(Folder); }

        internal static AppSettings LoadFrom(string folder)
        {
            var s = new AppSettings();
            string path = Path.Combine(folder, FileName);
            try
            {
                // A missing file is not an error: it returns defaults with Unreadable false.
                if (!File.Exists(path)) return s;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Blank lines are skipped. Any other line without a tab aborts the whole load.
                    if (line.Length == 0) continue;
                    int tab = line.IndexOf('\t');
                    if (tab < 0) throw new InvalidDataException("行の形式が違います: " + line);
                    // The value is everything after the first tab, so Profile and window values
                    // can carry their own tabs.
                    s.Read(line.Substring(0, tab), line.Substring(tab + 1));
                }
            }
            catch (Exception ex)
            {
                Log.Write("設定ファイルを読み取れませんでした (" + path + "): " + ex.Message);
                // Any failure, including a bad number or bool inside Read, replaces what was read
                // with a fresh default object marked Unreadable.
                s = new AppSettings { Unreadable = true };
            }
            // Range fixes apply to loaded and fallback objects alike.
            if (s.Port < 1 || s.Port > 65535) s.Port = 55510;
            // A stored preset number outside 0 through LowBandwidth falls back to Auto. This
            // covers the unchecked cast in Read.
            if ((int)s.Preset < 0 || (int)s.Preset > (int)QualityPreset.LowBandwidth) s.Preset = QualityPreset.Auto;
            return s;
        }

        private void Read(string name, string value)
        {
            string[] f;
            // Unknown names are ignored, so a file with extra keys still loads.
            switch (name)
            {
                case "Port": Port = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "AcceptConnections": AcceptConnections = bool.Parse(value); break;
                case "AllowInput": AllowInput = bool.Parse(value); break;
                case "AllowClipboard": AllowClipboard = bool.Parse(value); break;
                case "AllowFileTransfer": AllowFileTransfer = bool.Parse(value); break;
                case "PrivateNetworksOnly": PrivateNetworksOnly = bool.Parse(value); break;
                case "StartWithWindows": StartWithWindows = bool.Parse(value); break;
                case "UpdateFolder": UpdateFolder = value; break;
                case "AutoUpdate": AutoUpdate = bool.Parse(value); break;
                case "LastRunVersion": LastRunVersion = value; break;
                case "SplitMonitors": SplitMonitors = bool.Parse(value); break;
                case "Preset": Preset = (QualityPreset)int.Parse(value, CultureInfo.InvariantCulture); break;
                case "Password":
                    string plain;
                    // An undecryptable main password keeps its raw blob so Write can put it back
                    // unchanged.
                    if (TryUnprotect(value, out plain)) password = plain;
                    else { PasswordUnreadable = true; unreadablePasswordBlob = value; }
                    break;
                // If the web password doesn't decrypt, it stays empty with no flag, so the next
                // save writes it as empty.
                case "WebPassword": TryUnprotect(value, out webPassword); break;
                case "Profile":
                    // Host<TAB>Port<TAB>Password<TAB>Name
                    f = value.Split('\t');
                    string pw;
                    // A profile password that won't decrypt becomes empty.
                    TryUnprotect(f[2], out pw);
                    Profiles.Add(new ConnectionProfile { Host = f[0], Port = int.Parse(f[1], CultureInfo.InvariantCulture), Password = pw ?? "", Name = f[3] });
                    break;
                case "HiddenMonitor": HiddenMonitors.Add(value); break;
                case "ViewerMaximised": ViewerMaximised.Add(value); break;
                case "MonitorWindow": ReadRect(MonitorWindows, value); break;
                case "ViewerWindow": ReadRect(ViewerWindows, value); break;
            }
        }

        // キー自体にタブが入る（MonitorWindowKey）ので、最後のタブの後ろが x,y,w,h
        private static void ReadRect(Dictionary<string, Rectangle> into, string value)
        {
            // For example, "PC1\t2\t10,20,800,600" gives key "PC1\t2" and a rectangle at 10,20
            // sized 800 by 600.
            int tab = value.LastIndexOf('\t');
            string[] n = value.Substring(tab + 1).Split(',');
            into[value.Substring(0, tab)] = new Rectangle(int.Parse(n[0], CultureInfo.InvariantCulture), int.Parse(n[1], CultureInfo.InvariantCulture),
                int.Parse(n[2], CultureInfo.InvariantCulture), int.Parse(n[3], CultureInfo.InvariantCulture));
        }

        // ──────────────── 保存 ────────────────

        /// <summary>例外を外に出さない。読めなかった設定は既定値で上書きしない。</summary>
        public void Save()
        {
            if (Unreadable) { Log.Write("設定ファイルを読み取れなかったため、変更は保存しません"); return; }
            // Service mode protects with LocalMachine so the SYSTEM service can decrypt; otherwise
            // it uses CurrentUser.
            try { Write(Folder, ServiceMode ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser); }
            catch (Exception ex) { Log.Write("設定を保存できませんでした: " + ex.Message); }
        }

        /// <summary>別のフォルダに同じ設定ファイルを書く。forService ならサービス（SYSTEM）が読めるようにマシン単位で守る。</summary>
        public void SaveTo(string folder, bool forService)
        {
            // Unlike Save, this throws, so the caller can log that nothing was written.
            if (Unreadable) throw new IOException("設定ファイルを読み取れなかったため、書き出しません");
            Write(folder, forService ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser);
        }

        private void Write(string folder, DataProtectionScope scope)
        {
            var sb = new StringBuilder();
            // Every value goes through invariant-culture Convert.ToString, so bools become True or
            // False, which bool.Parse accepts on reading.
            Action<string, object> put = (n, v) => sb.Append(n).Append('\t').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append("\r\n");
            put("Port", Port);
            put("AcceptConnections", AcceptConnections);
            put("AllowInput", AllowInput);
            put("AllowClipboard", AllowClipboard);
            put("AllowFileTransfer", AllowFileTransfer);
            put("PrivateNetworksOnly", PrivateNetworksOnly);
            put("StartWithWindows", StartWithWindows);
            put("UpdateFolder", UpdateFolder ?? "");
            put("AutoUpdate", AutoUpdate);
            put("LastRunVersion", LastRunVersion ?? "");
            put("SplitMonitors", SplitMonitors);
            put("Preset", (int)Preset);
            put("Password", PasswordUnreadable ? unreadablePasswordBlob : Protect(password, scope));
            put("WebPassword", Protect(webPassword, scope));
            foreach (ConnectionProfile p in Profiles)
                put("Profile", p.Host + "\t" + p.Port.ToString(CultureInfo.InvariantCulture) + "\t" + Protect(p.Password, scope) + "\t" + p.Name);
            foreach (string k in HiddenMonitors) put("HiddenMonitor", k);
            foreach (string k in ViewerMaximised) put("ViewerMaximised", k);
            foreach (var kv in MonitorWindows) put("MonitorWindow", kv.Key + "\t" + RectText(kv.Value));
            foreach (var kv in ViewerWindows) put("ViewerWindow", kv.Key + "\t" + RectText(kv.Value));

            // 書きかけの状態を残さないよう、一時ファイルに書いてから置き換える
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, FileName), tmp = path + ".tmp";
            // UTF-8 without a BOM.
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            // Replace needs an existing target, so the first save moves the temp file into place
            // instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        private static string RectText(Rectangle r)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", r.X, r.Y, r.Width, r.Height);
        }

        private static string Protect(string plain, DataProtectionScope scope)
        {
            // A null or empty password is stored as an empty string, which TryUnprotect turns back
            // into empty.
            if (string.IsNullOrEmpty(plain)) return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, scope));
        }

        // 空はそのまま空。Windows はマシン単位で守った写し（サービス用）もどちらの指定でも開けるが、
        // Mono は鍵が別なので両方試す
        private static bool TryUnprotect(string blob, out string plain)
        {
            plain = "";
            // An empty blob counts as success with empty text.
            if (string.IsNullOrEmpty(blob)) return true;
            // Tries CurrentUser first, then LocalMachine, and the first scope that decrypts wins.
            // Bad Base64 is caught too and counts as failure.
            foreach (var scope in new[] { DataProtectionScope.CurrentUser, DataProtectionScope.LocalMachine })
            {
                try { plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(blob), null, scope)); return true; }
                catch (Exception) { }
            }
            return false;
        }
    }
}
