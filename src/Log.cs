/*
 * Keeps the most recent log lines in memory, optionally appends them to a file with size-based
 * rotation, and notifies subscribers of each line. Write adds the timestamped line to a bounded
 * queue under Gate and then calls AppendToFile. AppendToFile takes the same lock again for
 * directory creation, rotation and the append. The Written handlers are called last, outside any
 * lock. Setting FilePath reloads the byte counter from the existing file and arms a boundary line.
 * writtenBytes, rollTried, lastRollTick, stampPending and identity are only touched while Gate is
 * held.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace ClearRemote
{
    // UI からいつでも呼べるログ窓口。
    //
    // 設計:
    //   • スレッドセーフ（ロックで守る）
    //   • 上限付きの保持 … 長時間稼働しても窓が重くならない
    //   • オプションでログファイルにも書く
    internal static class Log
    {
        /// <summary>
        /// A 501st line makes the oldest one drop, so Snapshot returns at most 500 lines.
        /// </summary>
        private const int Capacity = 500;

        // ログファイルが無限に育たないように。これを超えたら 1 世代だけ残して切り替える。
        private const long MaxLogBytes = 1024L * 1024L; // 1 MB

        /// <summary>
        /// One lock covers both the in-memory queue and all file state, so file appends from
        /// different threads never interleave.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Queue<string> Lines = new Queue<string>();

        private static Action<string> writtenHandlers;
        public static event Action<string> Written
        {
            // The handler is combined with the current delegate and published with
            // CompareExchange, retrying if another thread changed writtenHandlers in between, so
            // no concurrent subscription is lost; remove works the same way.
            add { Action<string> h = writtenHandlers, x; do { x = h; h = Interlocked.CompareExchange(ref writtenHandlers, (Action<string>)Delegate.Combine(x, value), x); } while (h != x); }
            remove { Action<string> h = writtenHandlers, x; do { x = h; h = Interlocked.CompareExchange(ref writtenHandlers, (Action<string>)Delegate.Remove(x, value), x); } while (h != x); }
        }

        private static string filePath;
        public static string FilePath
        {
            get { return filePath; }
            set
            {
                // ローテーション判定用のサイズを既存ファイルから持ち直す
                lock (Gate)
                {
                    filePath = value;
                    // The counter starts from the existing file's length, so a file already over 1
                    // MB is rotated on the first write; if the size can't be read it starts at 0.
                    writtenBytes = 0L;
                    if (!string.IsNullOrEmpty(value))
                    {
                        try
                        {
                            var fi = new FileInfo(value);
                            if (fi.Exists) writtenBytes = fi.Length;
                        }
                        catch { }
                    }
                    // 次に書く 1 行の前に境界を入れる
                    stampPending = !string.IsNullOrEmpty(value);
                }
            }
        }

        // 切り替えに失敗し続ける場合に毎書き込みで繰り返さないための押さえ（30秒に1回だけ挑む）
        private static bool MayTryRoll()
        {
            int now = Environment.TickCount;
            // rollTried is false until the first attempt, so the first oversize write always
            // tries; after that, attempts are refused while Ticks.Within reports now within 30000
            // of lastRollTick.
            if (rollTried && Ticks.Within(now, lastRollTick, 30000)) return false;
            rollTried = true;
            lastRollTick = now;
            return true;
        }

        /// <summary>
        /// 記録を追加する。
        ///   • 循環バッファ（<see cref="Capacity"/> 行まで）
        ///   • Written … 購読者へ通知する
        ///   • FilePath … ログファイルへ追記（日付入り）
        /// </summary>
        public static void Write(string message)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("HH:mm:ss") + "  " + message;

            lock (Gate)
            {
                Lines.Enqueue(line);
                while (Lines.Count > Capacity) Lines.Dequeue();
            }

            // Queueing and file appending are separate lock sections, so two threads' lines can
            // reach the file in a different order than the queue.
            AppendToFile(line, now);

            // The handler list is read once into a local and invoked outside the lock, so a
            // handler may call Snapshot; any exception it throws is swallowed.
            var h = writtenHandlers;
            if (h != null) { try { h(line); } catch { } }
        }

        public static void Write(string format, params object[] args)
        {
            Write(string.Format(format, args));
        }

        private static void AppendToFile(string line, DateTime written)
        {
            string path = FilePath;
            if (string.IsNullOrEmpty(path)) return;

            try
            {
                lock (Gate)
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                    // サイズによる切り替え … 上限を超えていたら今のファイルを .old へ移す
                    string dividers = "";
                    bool rolled = false;
                    if (writtenBytes > MaxLogBytes && MayTryRoll())
                    {
                        string staging = path + ".rolling";
                        bool staged = false;
                        try
                        {
                            if (File.Exists(staging)) File.Delete(staging);
                            // The move goes through .rolling first; if this rename fails nothing
                            // changes, and writtenBytes stays high so the next permitted attempt
                            // retries.
                            File.Move(path, staging);
                            staged = true;
                            rolled = true;
                        }
                        catch { }
                        if (staged)
                        {
                            // 前側（.old）は 1 世代だけ残す … その前は捨てる
                            try
                            {
                                // Only one older generation is kept; if this second move fails,
                                // the content stays in .rolling and is deleted by the next
                                // rotation.
                                if (File.Exists(path + ".old")) File.Delete(path + ".old");
                                File.Move(staging, path + ".old");
                            }
                            catch { }

                            // The counter resets as soon as the file has been moved away, because
                            // the next append starts a new file at path.
                            writtenBytes = 0L;
                        }
                        if (rolled)
                        {
                            // MaxLogBytes / (1024 * 1024) evaluates to 1, so the note reads 1MB.
                            dividers += Divider(string.Format("ここより前は {0} に移しました（{1}MB を超えたため）",
                                                             Path.GetFileName(path) + ".old",
                                                             MaxLogBytes / (1024L * 1024L)));
                        }
                    }

                    // 起動ごとに 1 行の境界（後から起動が何度あったかを数えられる）
                    if (rolled || stampPending)
                    {
                        // A boundary follows either a rotation or a newly set FilePath, and
                        // WhoAmI's text is computed only once per process.
                        dividers += Divider("記録開始  v" + AppInfo.Version + "  " + WhoAmI());
                    }

                    // The date is the one of the time already in the line, also across midnight.
                    string body = written.ToString("yyyy-MM-dd ") + line + Environment.NewLine;
                    File.AppendAllText(path, dividers + body, Encoding.UTF8);
                    // stampPending is cleared only after AppendAllText succeeds, so a failed write
                    // keeps the boundary pending for the next line.
                    stampPending = false;
                    // The counter adds the UTF-8 byte counts of exactly what was appended; a
                    // Japanese character counts 3 bytes, so the limit is in bytes, not characters.
                    writtenBytes += Encoding.UTF8.GetByteCount(dividers) + Encoding.UTF8.GetByteCount(body);
                }
            }
            catch { /* ログの書込み失敗で本体を落とさない */ }
        }

        // 境界の区切り線
        private static string Divider(string what)
        {
            // Stamped with its own DateTime.Now, not the time of the line that triggered it.
            return "===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + what + " =====" + Environment.NewLine;
        }

        // プロセス名 / ユーザー名 / PID（一度求めたらキャッシュ）
        private static string WhoAmI()
        {
            if (identity != null) return identity;
            // If the process lookup throws, the placeholders remain, giving "? / user / PID 0".
            string processName = "?";
            int pid = 0;
            try
            {
                Process p = Process.GetCurrentProcess();
                processName = p.ProcessName;
                pid = p.Id;
            }
            catch { }
            string user = "?";
            try { user = Environment.UserName; }
            catch { }
            identity = processName + " / " + user + " / PID " + pid;
            return identity;
        }

        /// <summary>今開いているログファイルのサイズ（ローテーション判定用・ロック下で読む）</summary>
        private static long writtenBytes;

        /// <summary>最後に切り替えを試みた時刻</summary>
        private static int lastRollTick;

        /// <summary>切り替えを試みたことがあるか</summary>
        private static bool rollTried;

        /// <summary>次の 1 行の直前に境界（FilePath の設定か、入れ替わり直後）</summary>
        private static bool stampPending;

        private static string identity; // プロセス中は変わらないのでキャッシュ

        public static string[] Snapshot()
        {
            // The array is copied under the lock, so later writes never change what the caller
            // holds.
            lock (Gate) { return Lines.ToArray(); }
        }
    }
}
