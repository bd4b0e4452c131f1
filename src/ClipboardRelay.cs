/*
 * Relays file copies from the signed-in user's clipboard to a service-side caretaker through files
 * in the shared control folder. The helper process holds a global mutex so only one instance runs.
 * It turns each ClipboardMonitor copy event into an offer file and refreshes a heartbeat file
 * while a message loop keeps it running. The caretaker polls HelperIsAlive and TakeOffer.
 * TakeOffer reads each new offer once, accepts it only from the signed-in user or a trusted owner,
 * deletes it and parses it, while Discard drops a pending offer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

namespace ClearRemote
{
    /// <summary>
    /// ファイルを「コピー」した時にファイルの中身を相手へ送るための
    /// クリップボードの受け渡し。ユーザーの権限がないとクリップボードは触れないため、
    /// 見張り役はサインインしている人の権限で動く依頼役
    /// （ClearRemote.exe -clipboard-helper）に任せる。受け渡しは共有フォルダー経由。
    /// </summary>
    internal static class ClipboardRelay
    {
        public const string HelperSwitch = "-clipboard-helper";
        const string OnlyOneMutex = @"Global\ClearRemoteClipboardHelper";   // 依頼役が一人だけ動くように

        /// <summary>依頼役が残した受け渡し（染み込ませ候補のファイル）。</summary>
        public static string OfferFile
        {
            get { return Path.Combine(ServiceControl.SharedFolder, "control", "clipboard-files.tsv"); }
        }

        /// <summary>依頼役が動いている印。</summary>
        public static string HeartbeatFile
        {
            get { return Path.Combine(ServiceControl.SharedFolder, "control", "clipboard-helper.alive"); }
        }

        /// <summary>読みに行ったコピーの印。同じコピーを二回送らないために気をつける。</summary>
        static long lastSeenStamp;


        /// <summary>依頼役。サインインしている人のログオンで立てられる。</summary>
        public static void RunHelper()
        {
            Log.FilePath = Path.Combine(ServiceControl.SharedFolder, "control", "clipboard-helper.log");

            bool first;
            // first is true only when this call created the mutex and so owns it; otherwise
            // another helper already holds it, and this one closes its handle and exits.
            var only = new System.Threading.Mutex(true, OnlyOneMutex, out first);
            if (!first)
            {
                try { only.Close(); } catch { }
                return;      // もう立っている
            }
            try
            {
                Log.Write("クリップボードの見張り役を始めます（サインインしている人として）");
                var monitor = new ClipboardMonitor();
                monitor.LocalFilesCopied += offer => WriteOffer(offer);

                var beat = new System.Windows.Forms.Timer();
                // HelperIsAlive accepts heartbeats up to 40 seconds old, so roughly three missed
                // 10-second beats pass before the helper counts as gone.
                beat.Interval = 10000;            // 世話役がここを見て、いなければ立て直す
                beat.Tick += (s, a) => Beat();
                beat.Start();
                // Beats once right away so the heartbeat exists before the first tick; otherwise
                // HelperIsAlive could report false for up to 10 seconds after start.
                Beat();

                // Runs a message loop with no form and blocks until the loop ends, so the mutex
                // release in finally happens only at shutdown.
                Application.Run();                // クリップボードの通知を受け取れるように回し続ける
            }
            catch (Exception ex)
            {
                Log.Write("見張り役が止まりました: " + ex.Message);
            }
            finally
            {
                try { only.ReleaseMutex(); } catch { }
            }
        }

        static void Beat()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(HeartbeatFile));
                // The timestamp text is informational; HelperIsAlive checks the file's last write
                // time, not its content.
                File.WriteAllText(HeartbeatFile, DateTime.UtcNow.ToString("o"), Encoding.UTF8);
            }
            catch { }
        }


        /// <summary>渡して差し支えないファイルのコピーを、世話役に渡して流してもらう。</summary>
        static void WriteOffer(ClipboardFileOffer offer)
        {
            if (offer == null || offer.Files.Count == 0) return;
            try
            {
                var sb = new StringBuilder();
                // Format read back by TakeOffer: the token (empty when null) on the first line,
                // then one name, size and path row per file, separated by tabs.
                sb.AppendLine(offer.Token ?? "");
                foreach (var f in offer.Files)
                    sb.Append(f.Name).Append('\t').Append(f.Size).Append('\t').Append(f.Path).Append("\r\n");

                string file = OfferFile;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Writing to a .tmp file and then moving it means a reader sees either the old
                // offer, no offer, or the complete new one. The delete is needed because File.Move
                // throws when the target exists.
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                Log.Write($"ファイル {offer.Files.Count} 個のコピーを渡しました");
            }
            catch (Exception ex)
            {
                Log.Write("コピーの受け渡しに失敗: " + ex.Message);
            }
        }

        /// <summary>渡したコピーをない物にする（渡したのが世話役とつないでいない時など）。</summary>
        public static void Discard()
        {
            try { if (File.Exists(OfferFile)) File.Delete(OfferFile); } catch { }
        }


        /// <summary>サインインしている人。受け渡しの持ち主を確かめるのに使う。</summary>
        static SecurityIdentifier signedInOwner;
        static int ownerCheckedTick;
        static bool ownerCheckedOnce;

        static SecurityIdentifier SignedInOwner()
        {
            int now = Environment.TickCount;
            // The SID is reused for 60000 ms. ownerCheckedOnce forces the first lookup whatever
            // the tick value. A failed lookup caches null for the same window, leaving only
            // trusted owners accepted.
            if (ownerCheckedOnce && Ticks.Within(now, ownerCheckedTick, 60000)) return signedInOwner;
            ownerCheckedOnce = true;
            ownerCheckedTick = now;
            try
            {
                signedInOwner = SignedInUser.AsOperator(delegate
                    {
                        using (var me = WindowsIdentity.GetCurrent()) { return me.User; }
                    }, "クリップボード受け渡しの持ち主確認");
            }
            catch { signedInOwner = null; }
            return signedInOwner;
        }

        /// <summary>世話役の時、渡されたコピーがあれば取り出す（一つずつ。世話役が取る順番で）。</summary>
        public static ClipboardFileOffer TakeOffer()
        {
            try
            {
                string file = OfferFile;
                if (!File.Exists(file)) return null;

                // The last write time identifies an offer. An unchanged stamp means this file was
                // already handled, so polling does not send it twice.
                long stamp = File.GetLastWriteTimeUtc(file).Ticks;
                if (stamp == lastSeenStamp) return null;        // 読みに行ったのと同じコピー
                lastSeenStamp = stamp;

                // 受け渡しは共有フォルダー経由なので、ファイルを渡せる人、つまりサインインしている人が作ったものだけ受け取る。
                SecurityIdentifier owner = FolderSecurity.OwnerOf(file);
                SecurityIdentifier signedIn = SignedInOwner();
                // An unknown owner is always rejected. Otherwise the owner must match the
                // signed-in SID or pass IsTrustedOwner.
                bool ownerAccepted = owner != null
                    && ((signedIn != null && owner.Equals(signedIn)) || FolderSecurity.IsTrustedOwner(owner));
                if (!ownerAccepted)
                {
                    // クリップボードを扱う役は、動いている人の権限でやっている（-clipboard-helper）。
                    // 受け渡しを置いた人の権限で動かすと、もう一人の操作用が置いたファイルまで依頼役の権限で触りに行く。
                    Log.Write("サインインしている人以外が置いたクリップボードの受け渡しを無視しました（持ち主 " + (owner != null ? owner.Value : "不明") + "）。");
                    try { File.Delete(file); } catch { }
                    return null;
                }

                string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                // Deleting before parsing means a malformed offer is dropped rather than retried
                // on the next poll.
                try { File.Delete(file); } catch { }      // 取るのは一度きり
                // A single line holds only the token with no files.
                if (lines.Length < 2) return null;

                var offer = new ClipboardFileOffer();
                offer.Token = lines[0].Trim();
                for (int i = 1; i < lines.Length; i++)
                {
                    if (lines[i].Length == 0) continue;
                    string[] cells = lines[i].Split('\t');
                    long size;
                    // Rows with fewer than three cells or a non-numeric size are skipped. For
                    // example, "a.txt", "120" and "C:\a.txt" joined by tabs yields Name a.txt,
                    // Size 120, Path C:\a.txt.
                    if (cells.Length >= 3 && long.TryParse(cells[1], out size))
                        offer.Files.Add(new ClipboardFileEntry { Name = cells[0], Size = size, Path = cells[2] });
                }
                return offer.Files.Count > 0 ? offer : null;
            }
            catch (Exception ex)
            {
                Log.Write("渡されたコピーを読めません: " + ex.Message);
                return null;
            }
        }

        /// <summary>依頼役が動いているか（世話役が持つかどうかを決める）。</summary>
        public static bool HelperIsAlive()
        {
            try
            {
                string f = HeartbeatFile;
                if (!File.Exists(f)) return false;
                // A heartbeat written 35 seconds ago counts as alive; one written 45 seconds ago
                // does not. Any error also yields false.
                return DateTime.UtcNow - File.GetLastWriteTimeUtc(f) < TimeSpan.FromSeconds(40);
            }
            catch { return false; }
        }
    }
}
