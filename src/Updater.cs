using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace ClearRemote
{
    internal enum UpdateResult { Started, NotReady, Failed }

    // 更新フォルダの更新ファイル（clearremote-update.txt）を読み、新しい exe を複写・照合して入れ替え役を立てる。
    // 更新ファイルは「version: / file: / sha256:」の3行。exe は更新ファイルの SHA-256 と一致したものだけを使う。
    internal static class Updater
    {
        public const string ManifestName = "clearremote-update.txt";
        public const string FinishSwitch = "-finish-update";   // 入れ替え役: -finish-update <pid> "<exe>" <版> [開き直すときの引数]

        // この exe 自身（mono-service の下では Application.ExecutablePath が mono-service.exe を指すため、アセンブリの場所）
        public static string CurrentExePath
        {
            get { try { return Path.GetFullPath(typeof(Updater).Assembly.Location); } catch { return null; } }
        }

        public static string DefaultFolder
        {
            get { try { return Path.GetDirectoryName(CurrentExePath); } catch { return null; } }
        }

        // サービスへの受け渡し・退避の合図・失敗の記録（利用者も書ける control の下）
        static string ServiceStage { get { return Path.Combine(ServiceControl.SharedFolder, "control", "update"); } }
        static string RequestFile { get { return Path.Combine(ServiceStage, "request.txt"); } }
        static string StandAsideFile { get { return Path.Combine(ServiceControl.SharedFolder, "control", "stand-aside.txt"); } }
        static string FailureFile { get { return Path.Combine(ServiceControl.SharedFolder, "control", "update-failed.txt"); } }

        public static bool HasManifest(string folder)
        {
            try { return File.Exists(Path.Combine(folder, ManifestName)); } catch { return false; }
        }

        // 新しい版があるときだけ返す。更新ファイルが無い・最新版のときは null（error も null）。
        public static UpdatePackage Check(string folder, out string error)
        {
            error = null;
            try
            {
                if (!Directory.Exists(folder)) { error = "更新フォルダが見つかりません: " + folder; return null; }
                string manifest = Path.Combine(folder, ManifestName);
                if (!File.Exists(manifest)) { return null; }
                Dictionary<string, string> fields = ReadFields(manifest);
                Version version;
                string file, sha;
                if (!fields.TryGetValue("version", out string v) || !Version.TryParse(v, out version)
                    || !fields.TryGetValue("file", out file) || file.Length == 0 || file.IndexOfAny(new[] { '\\', '/', ':' }) >= 0
                    || !fields.TryGetValue("sha256", out sha) || !IsSha256Hex(sha))
                {
                    error = "更新ファイル " + ManifestName + " の内容が正しくありません（version・file・sha256 が必要です）。";
                    return null;
                }
                if (!IsNewer(version, AppInfo.Version)) { return null; }
                return new UpdatePackage { Version = version, Sha256Hex = sha, ExePath = Path.Combine(folder, file) };
            }
            catch (Exception ex)
            {
                error = "更新フォルダを読めません: " + ex.Message;
                return null;
            }
        }

        // 版は4桁にそろえて比べる（1.18.0 と 1.18.0.0 は同じ版）
        internal static bool IsNewer(Version candidate, string current)
        {
            Version now;
            if (!Version.TryParse(current, out now)) { return true; }
            return Four(candidate) > Four(now);
        }

        static Version Four(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        public static bool CanSelfUpdate(out string why)
        {
            why = null;
            string exe = CurrentExePath;
            if (string.IsNullOrEmpty(exe)) { why = "この exe の場所がわかりません。"; return false; }
            try
            {
                if (exe.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(Path.GetPathRoot(exe)).DriveType == DriveType.Network)
                {
                    why = "このPCは共有フォルダ上の exe を直接起動しています。ローカルにコピーして起動してください。";
                    return false;
                }
                string probe = Path.Combine(Path.GetDirectoryName(exe), ".clearremote-write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                why = "exe のあるフォルダに書き込めないため、自分では入れ替えられません（" + ex.Message + "）。";
                return false;
            }
        }

        // exe を一時フォルダへ複写し、更新ファイルの SHA-256 と照合してから入れ替え役として起動する。
        public static UpdateResult StageAndLaunch(UpdatePackage package, out string why)
        {
            string exe = CurrentExePath;
            string staged = Path.Combine(Path.GetTempPath(), "ClearRemote-update", Path.GetFileName(exe));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                File.Copy(package.ExePath, staged, true);
            }
            catch (IOException ex)
            {
                why = "更新ファイルをまだ読めません（" + ex.Message + "）。少しあとでもう一度確かめます。";
                return UpdateResult.NotReady;
            }
            catch (Exception ex)
            {
                why = "更新ファイルを複写できません: " + ex.Message;
                return UpdateResult.Failed;
            }
            if (!HashMatches(staged, package.Sha256Hex, out why))
            {
                TryDelete(staged);
                return UpdateResult.NotReady;
            }
            if (!LaunchFinish(staged, package.Version, "", out why)) { return UpdateResult.Failed; }
            Log.Write("v" + package.Version + " を照合しました。入れ替えのため終了します。");
            return UpdateResult.Started;
        }

        // 入れ替え役（複写した新しい exe）を起動する。この process が終わるのを待ってから入れ替え、relaunchArgs で開き直す。
        internal static bool LaunchFinish(string staged, Version version, string relaunchArgs, out string why)
        {
            why = null;
            try
            {
                string args = FinishSwitch + " " + Process.GetCurrentProcess().Id + " \"" + CurrentExePath + "\" " + version + " " + relaunchArgs;
                Process.Start(new ProcessStartInfo(staged, args.TrimEnd()) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(staged) });
                return true;
            }
            catch (Exception ex)
            {
                why = "入れ替え役を起動できません: " + ex.Message;
                return false;
            }
        }

        static bool HashMatches(string path, string expected, out string why)
        {
            why = null;
            string actual;
            try { actual = FileService.Sha256Of(path); }
            catch (Exception ex) { why = "更新ファイルを照合できません: " + ex.Message; return false; }
            if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) { return true; }
            why = "更新ファイルの exe が " + ManifestName + " の SHA-256 と一致しないため、入れ替えません（" + Path.GetFileName(path) + "）。";
            return false;
        }

        // Program の入れ替え役: 旧 process の終了を待ち、入れ替え（失敗なら元に戻す）、開き直す。
        internal static void FinishUpdate(string[] args)
        {
            // 開き直すものと同じログへ書く（画面なら Program が決めた clearremote.log、サービスなら agent.log）
            if (args.Length > 4 && args[4] == AgentMode.RestartSwitch) { Log.FilePath = Path.Combine(ServiceControl.SharedFolder, "agent.log"); }
            if (args.Length < 3) { Log.Write("入れ替え役の引数が足りません。"); return; }
            int pid;
            string target = args[2], staged = CurrentExePath;
            string version = args.Length > 3 ? args[3] : "";
            string relaunchArgs = args.Length > 4 ? string.Join(" ", args, 4, args.Length - 4) : "";
            if (int.TryParse(args[1], out pid))
            {
                try { Process.GetProcessById(pid).WaitForExit(60000); } catch (ArgumentException) { /* もう終わっている */ }
            }
            string error;
            if (Swap(staged, target, out error))
            {
                Log.Write("v" + version + " に入れ替えました（旧版は " + target + ".bak）。");
            }
            else
            {
                Log.Write("v" + version + " への入れ替えに失敗したため、元の版に戻しました: " + error);
                RecordServiceFailure(version, error);
            }
            TryDelete(StandAsideFile);
            try
            {
                Process.Start(new ProcessStartInfo(target, relaunchArgs) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) });
            }
            catch (Exception ex)
            {
                Log.Write("更新後に起動できません: " + ex.Message);
            }
            // サービスの更新で閉じた画面は、サインインしている人として開き直す
            if (relaunchArgs == AgentMode.RestartSwitch) { SessionLauncher.StartAsSignedInUser(target, ""); }
        }

        internal static bool Swap(string staged, string target, out string error)
        {
            error = null;
            var swap = new UpdateSwap(target);
            try
            {
                swap.Install(staged);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                try { swap.Restore(); } catch (Exception rex) { error += " / 戻せません: " + rex.Message; }
                return false;
            }
            finally
            {
                swap.CleanStage();
            }
        }

        // サービスへ引き渡す（利用者の権限で動く）。exe を control\update へ複写・照合し、依頼を書く。
        public static bool StageForService(UpdatePackage package, string folder, out string error)
        {
            try
            {
                Directory.CreateDirectory(ServiceStage);
                string staged = Path.Combine(ServiceStage, Path.GetFileName(package.ExePath));
                File.Copy(package.ExePath, staged, true);
                if (!HashMatches(staged, package.Sha256Hex, out error)) { TryDelete(staged); return false; }
                File.WriteAllText(RequestFile,
                    "version: " + package.Version + "\r\nsha256: " + package.Sha256Hex + "\r\nfile: " + staged + "\r\nfolder: " + folder + "\r\n",
                    Encoding.UTF8);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // サービス側（AgentMode）が定期的に呼ぶ。依頼があれば取り出し、更新フォルダの更新ファイルで照合し直す
        // （依頼と複写は利用者が書ける場所にあるため）。通れば窓へ退避の合図を出し、入れ替える package を返す。
        // そのあと LaunchFinish(package.ExePath, package.Version, 開き直す引数, out why) を呼んでサービスを止める。
        internal static UpdatePackage TakeServiceRequest(out string error)
        {
            error = null;
            string version = "";
            try
            {
                if (!File.Exists(RequestFile)) { return null; }
                Dictionary<string, string> fields = ReadFields(RequestFile);
                File.Delete(RequestFile);
                string staged, folder;
                fields.TryGetValue("version", out version);
                fields.TryGetValue("file", out staged);
                fields.TryGetValue("folder", out folder);
                UpdatePackage package = Check(folder ?? "", out error);
                if (package == null) { error = error ?? "更新フォルダに新しい版がありません。"; }
                else if (HashMatches(staged ?? "", package.Sha256Hex, out error))
                {
                    package.ExePath = staged;
                    File.WriteAllText(StandAsideFile, DateTime.UtcNow.ToString("o") + "\r\n" + CurrentExePath + "\r\n", Encoding.UTF8);
                    return package;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            Log.Write("更新の依頼を断りました: " + error);
            RecordServiceFailure(version, error);
            return null;
        }

        // サービスが「この exe の窓は閉じてほしい」と合図して2分以内なら true
        public static bool WasAskedToStandAside()
        {
            try
            {
                if (!File.Exists(StandAsideFile)) { return false; }
                string[] lines = File.ReadAllLines(StandAsideFile, Encoding.UTF8);
                DateTime at;
                return lines.Length >= 2
                    && DateTime.TryParse(lines[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at)
                    && DateTime.UtcNow - at < TimeSpan.FromMinutes(2)
                    && string.Equals(lines[1].Trim(), CurrentExePath, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        static void RecordServiceFailure(string version, string reason)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FailureFile));
                File.WriteAllText(FailureFile, version + "\r\n" + DateTime.UtcNow.ToString("o") + "\r\n" + reason + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        public static bool ServiceUpdateRecentlyFailed(Version version, TimeSpan within, out string reason)
        {
            reason = null;
            try
            {
                if (!File.Exists(FailureFile)) { return false; }
                string[] lines = File.ReadAllLines(FailureFile, Encoding.UTF8);
                Version failed;
                DateTime at;
                if (lines.Length < 3 || !Version.TryParse(lines[0], out failed) || Four(failed) != Four(version)
                    || !DateTime.TryParse(lines[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out at)
                    || DateTime.UtcNow - at >= within)
                {
                    return false;
                }
                reason = lines[2];
                return true;
            }
            catch { return false; }
        }

        // 「名前: 値」の行を読む（名前の大文字小文字は区別しない）
        static Dictionary<string, string> ReadFields(string path)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) { fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim(); }
            }
            return fields;
        }

        static bool IsSha256Hex(string s)
        {
            if (s.Length != 64) { return false; }
            foreach (char c in s) { if (Uri.IsHexDigit(c) == false) { return false; } }
            return true;
        }

        static void TryDelete(string path)
        {
            try { File.Delete(path); } catch { }
        }
    }
}
