using System;
using System.IO;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace ClearRemote
{
    // 最高権限モードのサービス（名前 ClearRemote）の様子と、登録・解除の cmd.exe 用スクリプト。
    // 画面のタイマーから毎秒呼ばれるので、どれも例外を出さない（調べられなければ「サービスなし」）。
    internal static class ServiceControl
    {
        public const string Name = "ClearRemote";

        /// <summary>%ProgramData%\ClearRemote。サービスの設定・ライセンス・agent.log と、利用者も書ける control\。</summary>
        public static string SharedFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ClearRemote"); }
        }

        private static ServiceControllerStatus? Status()
        {
            try
            {
                using (var sc = new ServiceController(Name)) { return sc.Status; }
            }
            catch { return null; }   // 未登録（Mono では ServiceController 自体が使えない）
        }

        public static bool IsInstalled() { return Status() != null; }

        /// <summary>未登録なら null。動作中は「実行中」、停止は「停止」（画面がこの文字で比べる）。</summary>
        public static string StatusText()
        {
            switch (Status())
            {
                case null: return null;
                case ServiceControllerStatus.Running: return "実行中";
                case ServiceControllerStatus.Stopped: return "停止";
                case ServiceControllerStatus.StartPending: return "開始中";
                case ServiceControllerStatus.StopPending: return "停止中";
                case ServiceControllerStatus.Paused: return "一時停止";
                case ServiceControllerStatus.PausePending: return "一時停止中";
                default: return "再開中";
            }
        }

        /// <summary>サービスが読み込んだ設定が、この画面の設定と違うか。サービスが書く指紋と比べる（秘密の設定ファイルは読まない）。</summary>
        public static bool ServiceSettingsAreStale(AppSettings settings)
        {
            if (settings == null || settings.Unreadable || settings.PasswordUnreadable || !IsInstalled()) { return false; }
            string[] state = ReadAgentState();
            return state != null && state.Length > 2 && state[1] != Fingerprint(settings, state[2]);
        }

        /// <summary>サービスが「いま接続を受け付けている」と知らせているか。知らせがなければ apiAvailable = false。</summary>
        public static bool PublishedAcceptsConnections(out bool apiAvailable)
        {
            string[] state = ReadAgentState();
            apiAvailable = state != null;
            return state != null && state[0] == "1";
        }

        // サービスが数秒ごとに書き直す状態（1行目 受付中 1/0、2行目 設定の指紋、3行目 指紋の salt）。30秒書かれなければ古い。
        private static string[] ReadAgentState()
        {
            try
            {
                string path = AgentMode.StateFile;
                if (!File.Exists(path) || DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromSeconds(30)) { return null; }
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                return lines.Length > 0 ? lines : null;
            }
            catch { return null; }
        }

        /// <summary>サービスに届けたい設定の指紋。画面とサービスが同じ作り方で比べる。パスワードを含むので salt 付きの PBKDF2。</summary>
        internal static string Fingerprint(AppSettings s, string saltHex)
        {
            string text = string.Join("\n", s.Port, s.AcceptConnections, s.Password, s.WebPassword,
                s.AllowInput, s.AllowClipboard, s.AllowFileTransfer, s.PrivateNetworksOnly);
            return BitConverter.ToString(Crypto.Pbkdf2(text, Encoding.ASCII.GetBytes(saltHex), 10000, 32)).Replace("-", "");
        }

        /// <summary>サービスにできない場所の exe なら、その理由。よければ null。</summary>
        public static string WhyExeCannotBeAService(string exePath)
        {
            try
            {
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) { return "実行ファイルが見つかりません（" + exePath + "）。"; }
                string full = Path.GetFullPath(exePath);
                if (full.StartsWith(@"\\", StringComparison.Ordinal)) { return "ネットワーク上の共有フォルダにある exe はサービスにできません。"; }
                var drive = new DriveInfo(Path.GetPathRoot(full));
                if (drive.DriveType == DriveType.Network) { return "ネットワークドライブ（" + drive.Name + "）にある exe はサービスにできません。"; }
                if (drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.CDRom) { return "取り外しできるドライブ（" + drive.Name + "）にある exe はサービスにできません。"; }
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(profile)
                    && full.StartsWith(profile.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return "ユーザーのフォルダ（デスクトップ・ダウンロード・OneDrive など）にある exe はサービスにできません。";
                }
                return null;
            }
            catch (Exception ex) { return "exe の場所を確かめられません（" + ex.Message + "）。"; }
        }

        /// <summary>
        /// cmd.exe（昇格）へ渡す引数。登録済みなら設定し直し、
        /// 昇格した側で設定とライセンスを書き直して（-prepareservice）、開始する。
        /// </summary>
        public static string InstallCommand(string exePath)
        {
            string config = "binPath= \"\\\"" + exePath + "\\\" " + AgentMode.ServiceSwitch + "\" start= auto obj= LocalSystem";
            return "/s /c \"(sc query " + Name + " >nul 2>&1 && sc config " + Name + " " + config + " || sc create " + Name + " " + config + ")"
                + " & start \"\" /wait \"" + exePath + "\" " + AgentMode.PrepareSwitch
                + " & sc start " + Name + "\"";
        }

        public static string UninstallCommand()
        {
            return "/s /c \"sc stop " + Name + " & sc delete " + Name + "\"";
        }

        /// <summary>登録されているサービスの exe（引用符と引数を除く）。わからなければ null。</summary>
        public static string ServiceExePath()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Name))
                {
                    string image = key == null ? null : key.GetValue("ImagePath") as string;
                    if (string.IsNullOrEmpty(image)) { return null; }
                    image = Environment.ExpandEnvironmentVariables(image).Trim();
                    if (image.StartsWith("\"", StringComparison.Ordinal))
                    {
                        int end = image.IndexOf('"', 1);
                        return end > 1 ? image.Substring(1, end - 1) : null;
                    }
                    int space = image.IndexOf(' ');
                    return space > 0 ? image.Substring(0, space) : image;
                }
            }
            catch { return null; }
        }

        /// <summary>サービスがこの exe から動いているか。</summary>
        public static bool RunsFrom(string exePath)
        {
            try
            {
                string service = ServiceExePath();
                return !string.IsNullOrEmpty(exePath) && !string.IsNullOrEmpty(service)
                    && string.Equals(Path.GetFullPath(service), Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
