/*
 * Lists enabled third-party firewall or antivirus products registered with Windows Security
 * Center, leaving out Microsoft's own Defender and firewall entries. Each public query runs the
 * WMI search on a separate background thread and reports through couldCheck whether enumeration
 * actually finished. An empty array with couldCheck false means the answer is unknown, not that no
 * products exist. ShortName trims a product name for compact display.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;

namespace ClearRemote
{
    /// <summary>
    /// 他社のファイアウォール / ウイルス対策ソフトを Windows Security Center (WMI) から列挙する。
    /// </summary>
    static class SecurityProducts
    {
        // 製品名の末尾に付くことが多い汎用語。短縮表示の際に末尾から落とす。
        static readonly string[] GenericWords = {
            "ファイアウォール", "ファイアーウォール", "パーソナルファイアウォール", "セキュリティ",
            "アンチウイルス", "保護",
            "Firewall", "Security", "Antivirus", "Anti-Virus", "Protection"
        };
        /// <summary>
        /// Splitting on both the ASCII space and the ideographic space lets names that use
        /// full-width separators shorten too.
        /// </summary>
        static readonly char[] SpaceChars = { ' ', '\u3000' };

        // productState の 8〜15 bit が 0 以外なら有効とみなす。
        public static bool LooksEnabled(int productState)
        {
            // Example: 0x1000 gives (0x1000 >> 8) & 0xFF = 0x10, which counts as enabled; 0x060000
            // gives 0x600 & 0xFF = 0, which counts as disabled.
            int config = (productState >> 8) & 0xFF;
            return config != 0x00;
        }

        static bool IsGenericWord(string word)
        {
            foreach (string g in GenericWords)
                if (String.Equals(word, g, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static readonly string[] BuiltInNames = {
            "Windows Defender", "Microsoft Defender Antivirus", "Microsoft Defender ウイルス対策",
            "Windows Firewall", "Windows ファイアウォール", "Microsoft Defender Firewall",
            "Microsoft Defender ファイアウォール"
        };

        /// <summary>
        /// A product counts as built in if its signed executable path contains a Windows Defender
        /// folder segment, or if its trimmed name equals an entry of BuiltInNames, ignoring case.
        /// </summary>
        static bool IsMicrosoftBuiltIn(string name, string exePath)
        {
            if (!String.IsNullOrEmpty(exePath) &&
                exePath.IndexOf("\\Windows Defender\\", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (String.IsNullOrEmpty(name)) return false;
            string t = name.Trim();
            foreach (string b in BuiltInNames)
                if (String.Equals(t, b, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static string ShortName(string displayName)
        {
            if (String.IsNullOrEmpty(displayName)) return "";
            string s = displayName.Trim();
            // 後ろに付く汎用語を落として主要部分だけ残す
            string[] words = s.Split(SpaceChars);
            int end = words.Length;
            while (end > 1 && IsGenericWord(words[end - 1])) end--;
            s = String.Join(" ", words, 0, end);
            if (s.Length > 16) s = s.Substring(0, 16) + "…";
            return s;
        }

        public static string[] OtherFirewalls(out bool couldCheck)
        { return Query("FirewallProduct", out couldCheck); }

        public static string[] OtherAntiVirus(out bool couldCheck)
        { return Query("AntiVirusProduct", out couldCheck); }

        // WMI の SecurityCenter2 はクエリで稀にハングすることがあるため、専用スレッドで走らせて最大 4 秒待つ。
        static string[] Query(string className, out bool couldCheck)
        {
            string[] result = null;
            bool ok = false;
            // result and ok are captured variables written by the worker; they are read only after
            // Join succeeds, so late writes from a timed-out thread are never used.
            Thread t = new Thread(delegate () { result = QueryOnThisThread(className, out ok); });
            // Background, so a worker stuck in WMI does not keep the process alive after the
            // 4-second wait gives up on it.
            t.IsBackground = true;
            t.Name = "cr-wmi-security";
            try
            {
                t.Start();
                if (!t.Join(4000)) { couldCheck = false; return new string[0]; }
            }
            catch { couldCheck = false; return new string[0]; }
            couldCheck = ok;
            return result ?? new string[0];
        }

        static string[] QueryOnThisThread(string className, out bool couldCheck)
        {
            couldCheck = false;
            List<string> names = new List<string>();
            try
            {
                EnumerationOptions opts = new EnumerationOptions();
                opts.Timeout = TimeSpan.FromSeconds(3);
                // Forward-only enumeration, read once by the loop below; the 3-second WMI timeout
                // sits inside the 4-second join.
                opts.ReturnImmediately = true;
                opts.Rewindable = false;
                ManagementScope scope = new ManagementScope("root\\SecurityCenter2");
                ObjectQuery query = new ObjectQuery("SELECT displayName, productState, pathToSignedProductExe FROM " + className);
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query, opts))
                using (ManagementObjectCollection found = searcher.Get())
                {
                    foreach (ManagementBaseObject o in found)
                    {
                        try
                        {
                            // The inner try has only a finally, so an error here reaches the outer
                            // catch, which clears every name found so far.
                            string name = Convert.ToString(o["displayName"]);
                            if (String.IsNullOrEmpty(name) || name.Trim().Length == 0) continue;
                            string path = null;
                            try { path = Convert.ToString(o["pathToSignedProductExe"]); } catch { }
                            if (IsMicrosoftBuiltIn(name, path)) continue;
                            object stateObj = null;
                            try { stateObj = o["productState"]; } catch { }
                            int state;
                            // A missing or unconvertible productState becomes 0x1000, which
                            // LooksEnabled treats as enabled, so such a product is still reported.
                            if (stateObj == null) { state = 0x1000; }
                            else
                            {
                                try { state = Convert.ToInt32(stateObj); }
                                catch { state = 0x1000; }
                            }
                            if (!LooksEnabled(state)) continue;
                            // Duplicates are dropped by exact, case-sensitive name match.
                            if (!names.Contains(name)) names.Add(name);
                        }
                        finally { ((System.IDisposable)o).Dispose(); }
                    }
                    // Set only once the whole collection has been walked without an exception.
                    couldCheck = true;
                }
            }
            catch
            {
                // SecurityCenter2 名前空間はサーバー OS では存在しないため列挙できない（＝「確認できなかった」
                // ことを示す）。ここで結果を捨てて、呼び出し側が「他社ソフトなし」と誤認しないようにする。
                couldCheck = false;
                names.Clear();
            }
            return names.ToArray();
        }
    }
}
