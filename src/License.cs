/*
 * Reads a plain-text license file, checks an ECDSA signature over a fixed field order, and
 * produces a License whose Problem is null when it is usable. Load walks SearchPaths in order and
 * returns the result of the first file that exists, or the shared Free instance when none does.
 * Install parses the chosen file first, copies it to InstallPath only when it verifies, and then
 * calls Load again. Parse cuts the text between the two markers into key/value lines and rebuilds
 * the signed bytes with CanonicalPayload. Kind, seats and issue date are read only after
 * VerifySignature succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ClearRemote
{
    // v1.12 [L1][L2] ライセンス（ローカル・オフライン）。
    //
    // ライセンスの正しさは **署名** だけで決まる。
    // ここに置く公開鍵は公開情報。これが分かっても偽のライセンスは作れない。
    //
    // 有効化ファイル license.key は平文テキストで、人が読める。
    // 署名は正規化した本文に対して掛ける ⇒ 改行コードやキー順序が違っても壊れない。
    internal sealed class License
    {
        public const string FileName = "license.key";
        /// <summary>
        /// Both markers are found with ordinal comparison, and any text outside the block, such as
        /// notes above or below it, is ignored.
        /// </summary>
        public const string BeginMarker = "-----BEGIN CLEARREMOTE LICENSE-----";
        public const string EndMarker = "-----END CLEARREMOTE LICENSE-----";

        // 無料版の同時セッション数
        public const int FreeConcurrentSessions = 1;

        // 署名検証用の公開鍵（CNG ECCPUBLICBLOB）
        public const string PublicKeyBase64 = "RUNTMSAAAAAl5m4AI4HJhJA/ILLFhUJJpdh3q/WVmled9w1E4XxugNtOk+dcdpmDRu8U3her437C1O2V3Ib6OYFbP6mLn6ge";

        // 無料版の制限時間
        public static readonly TimeSpan FreeSessionLimit = TimeSpan.FromMinutes(20d);
        public static readonly TimeSpan FreeSplitMonitorLimit = TimeSpan.FromMinutes(5d);
        public static readonly TimeSpan FreeSplitMonitorWarning = TimeSpan.FromMinutes(1d);

        // 署名対象のフィールド順（固定。これを変えたら発行済みの全ライセンスが無効になる）
        static readonly string[] SignedFields = new string[]
        { "product", "version", "kind", "seats", "name", "email", "order", "issued" };

        /// <summary>
        /// These empty defaults survive only on failure objects; on a verified license, TryGetValue
        /// overwrites Name, Email and OrderId with null when the key is absent.
        /// </summary>
        public string Name = "";
        public string Email = "";
        public string OrderId = "";
        public LicenseKind Kind;
        /// <summary>
        /// Parse stores only positive integers, so a missing, non-numeric, zero or negative seats
        /// value leaves 0.
        /// </summary>
        public int Seats; // 0 = 人数無制限
        public DateTime IssuedUtc;
        /// <summary>
        /// On failure Parse returns a fresh instance whose only set field is this one; the verified
        /// instance never has it set.
        /// </summary>
        public string Problem; // null なら有効
        public string SourcePath;

        /// <summary>
        /// A failure object from Parse never has Kind assigned, because kind is only written to the
        /// verified instance.
        /// </summary>
        public bool IsPro
        {
            get { return Kind != LicenseKind.None && Problem == null; }
        }

        public string KindLabel
        {
            get
            {
                switch (Kind)
                {
                    case LicenseKind.Personal: return "Pro（個人ライセンス）";
                    case LicenseKind.Corporate:
                        // For example Seats 25 gives the label ending in 25人まで, while 0 or less
                        // gives the unlimited wording.
                        if (Seats <= 0) return "Pro（法人ライセンス・人数無制限）";
                        return "Pro（法人ライセンス・" + Seats.ToString() + "人まで）";
                    default: return "無料版";
                }
            }
        }

        /// <summary>
        /// One shared object is handed out by both Load and Install whenever nothing usable is
        /// found, so every caller sees the same instance.
        /// </summary>
        public static readonly License Free = new License();

        // ──────────────── 読み込み ────────────────

        // 探す場所: 実行ファイルと同じフォルダ → AppSettings.Folder
        public static string[] SearchPaths()
        {
            // The list order is the lookup priority, and each entry has its own try so that a
            // failure computing one still leaves the other.
            var list = new List<string>();
            try
            {
                string exedir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(exedir)) list.Add(Path.Combine(exedir, FileName));
            }
            catch { }
            try { list.Add(Path.Combine(AppSettings.Folder, FileName)); }
            catch { }
            return list.ToArray();
        }

        public static string InstallPath
        {
            get { return Path.Combine(AppSettings.Folder, FileName); }
        }

        public static License Load()
        {
            foreach (string path in SearchPaths())
            {
                try
                {
                    // A missing file moves on to the next path, but an existing file ends the
                    // search even when it is invalid: its License with Problem set is returned.
                    if (!File.Exists(path)) continue;
                    License lic = Parse(File.ReadAllText(path, Encoding.UTF8));
                    lic.SourcePath = path;
                    if (lic.Problem == null)
                        Log.Write("ライセンスを確認しました: " + lic.KindLabel + " / " + lic.Name + "  (" + path + ")");
                    else
                        Log.Write("ライセンスファイルを使用できません (" + path + "): " + lic.Problem);
                    return lic;
                }
                catch (Exception ex)
                {
                    // Read or parse exceptions are logged, and the loop continues with the next
                    // path.
                    Log.Write("ライセンスの読み込みに失敗: " + ex.Message);
                }
            }
            return Free;
        }

        // .key を指定してライセンス登録（設定画面から）。
        // 戻り値は読み込み直した後の現在のライセンス（= 有効な署名を含むファイルなら Pro に変わる）
        public static License Install(string sourcePath, out string error)
        {
            error = null;
            try
            {
                // The file is verified before anything is written, so a key that fails
                // verification never replaces the installed one.
                string text = File.ReadAllText(sourcePath, Encoding.UTF8);
                License parsed = Parse(text);
                if (parsed.Problem != null)
                {
                    error = parsed.Problem;
                    return Free;
                }
                Directory.CreateDirectory(AppSettings.Folder);
                // The text is written byte-for-byte as read, without a BOM; the signature depends
                // only on the canonical fields, so line endings make no difference.
                File.WriteAllText(InstallPath, text, new UTF8Encoding(false));
                Log.Write("ライセンスを登録しました: " + parsed.KindLabel + " / " + parsed.Name + "  (" + InstallPath + ")");
                // Load uses the search order, where a file next to the executable wins over
                // InstallPath; if that result is not Pro, the freshly parsed license is returned
                // instead.
                License current = Load();
                return current.IsPro ? current : parsed;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return Free;
            }
        }

        // ──────────────── 解析 ────────────────

        // 署名対象の正規化バイト列: 固定の並びで "name=値\n" を連結する
        public static byte[] CanonicalPayload(Dictionary<string, string> fields)
        {
            // Missing keys become empty values and keys outside SignedFields are left out; with
            // only product and kind present, the bytes start
            // product=ClearRemote\nversion=\nkind=personal\n and end issued=\n.
            var sb = new StringBuilder();
            foreach (string k in SignedFields)
            {
                string v;
                if (!fields.TryGetValue(k, out v)) v = "";
                sb.Append(k).Append('=').Append(v).Append('\n');
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        // 解析 → 署名検証 → 内容の確認。失敗したらその理由を Problem に入れて返す
        public static License Parse(string text)
        {
            return Parse(text, PublicKeyBase64);
        }

        internal static License Parse(string text, string publicKeyBase64)
        {
            var lic = new License();
            if (text == null) { lic.Problem = "内容が空です"; return lic; }

            int bi = text.IndexOf(BeginMarker, StringComparison.Ordinal);
            int ei = text.IndexOf(EndMarker, StringComparison.Ordinal);
            // Both markers must be present, and the end marker must come after the begin marker.
            if (bi < 0 || ei < 0 || ei < bi) { lic.Problem = "ライセンスファイルの形式が違います"; return lic; }

            string body = text.Substring(bi + BeginMarker.Length, ei - bi - BeginMarker.Length);
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string sig = null;
            // Splitting on '\n' and then trimming also strips a trailing '\r', so CRLF and LF
            // files parse the same; only the first colon splits, so values may contain colons.
            foreach (string rawLine in body.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0) continue;
                int colon = line.IndexOf(':');
                // Lines with no colon, or starting with one, are skipped; a repeated key keeps its
                // last value, and keys are lower-cased, so Name: and name: are the same field.
                if (colon <= 0) continue;
                string key = line.Substring(0, colon).Trim().ToLowerInvariant();
                string val = line.Substring(colon + 1).Trim();
                if (key == "sig") sig = val;
                else fields[key] = val;
            }

            if (string.IsNullOrEmpty(sig)) { lic.Problem = "署名がありません"; return lic; }
            string product;
            // The product check runs before the signature check, so a license for another product
            // is reported as such rather than as a bad signature.
            if (!fields.TryGetValue("product", out product) || product != "ClearRemote")
            {
                lic.Problem = "他製品のライセンスです"; return lic;
            }
            if (!VerifySignature(CanonicalPayload(fields), sig, publicKeyBase64))
            {
                lic.Problem = "署名が正しくありません（改変されたか、破損しています）"; return lic;
            }

            // Fields are copied into a fresh instance only after verification; lic is still used
            // below for the unknown-kind failure.
            var info = new License();
            fields.TryGetValue("name", out info.Name);
            fields.TryGetValue("email", out info.Email);
            fields.TryGetValue("order", out info.OrderId);
            string seats, kind, issued;
            int n;
            if (fields.TryGetValue("seats", out seats) && int.TryParse(seats, out n) && n > 0) info.Seats = n;
            fields.TryGetValue("kind", out kind);
            // single/personal and site/corporate are accepted as aliases; anything else, including
            // a missing kind, returns with Problem set.
            switch ((kind ?? "").ToLowerInvariant())
            {
                case "single": case "personal": info.Kind = LicenseKind.Personal; break;
                case "site": case "corporate": info.Kind = LicenseKind.Corporate; break;
                default: lic.Problem = "ライセンス種別が不明です: " + kind; return lic;
            }
            DateTime issuedParsed;
            // A missing or unparsable issued value is not an error and leaves IssuedUtc at
            // default(DateTime); text without an offset is taken as UTC.
            if (fields.TryGetValue("issued", out issued)
                && DateTime.TryParse(issued, CultureInfo.InvariantCulture,
                                     DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out issuedParsed))
                info.IssuedUtc = issuedParsed;
            return info;
        }

        // ECDSA P-256・SHA-256。公開鍵は CNG ECCPUBLICBLOB 形式
        internal static bool VerifySignature(byte[] payload, string signatureBase64, string publicKeyBase64)
        {
            // Any failure, such as bad Base64, a blob that is not an EccPublicBlob, or a malformed
            // signature, yields false instead of an exception.
            try
            {
                byte[] sig = Convert.FromBase64String(signatureBase64);
                byte[] pub = Convert.FromBase64String(publicKeyBase64);
                using (var key = System.Security.Cryptography.CngKey.Import(pub, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new System.Security.Cryptography.ECDsaCng(key))
                {
                    ecdsa.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
                    // ECDsaCng expects the signature as the raw r||s pair, which is 64 bytes for
                    // P-256, rather than DER.
                    return ecdsa.VerifyData(payload, sig);
                }
            }
            catch { return false; }
        }
    }
}
