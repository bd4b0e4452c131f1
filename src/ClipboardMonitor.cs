/*
 * Watches this machine's clipboard on a WinForms timer and raises events for newly copied files,
 * text or images. It also writes text or images received from the other side. Each poll compares
 * the Win32 clipboard sequence number, and a change arms a small retry budget. The poll then
 * ignores content owned by this program's own executable; otherwise it checks files first, then
 * text, then an image normalised to PNG. lastText, lastImageId and lastSeq are shared between
 * polling and the Apply methods, so content just written from the remote side isn't sent back.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ClearRemote
{
    /// <summary>
    /// この端末のクリップボードの見張りと書き込み。操作ウィンドウと同じく世代番号を 500 ms ごとに見て、
    /// 変わったらコピーされた文字・画像・ファイルを知らせる。ClearRemote 自身が書いたものは知らせない。
    /// 作ったスレッドがメッセージを回している必要がある（MainForm、または依頼役の Application.Run）。
    /// </summary>
    internal sealed class ClipboardMonitor : IDisposable
    {
        public event Action<string> LocalTextCopied;
        public event Action<byte[]> LocalImageCopied;
        public event Action<ClipboardFileOffer> LocalFilesCopied;

        private const int ReadTries = 6;               // 約3秒、他のソフトが掴んでいる間は読み直す
        /// <summary>
        /// Text longer than 1,048,576 characters is never raised.
        /// </summary>
        private const int MaxTextLength = 1024 * 1024;
        /// <summary>
        /// The limited query right, which is enough for QueryFullProcessImageNameW in ImagePathOf.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")]
        private static extern IntPtr GetClipboardOwner();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// A Windows Forms timer, so Poll runs on the creating thread's message loop, the thread
        /// the Clipboard calls use.
        /// </summary>
        private readonly Timer timer = new Timer();
        /// <summary>
        /// The last sequence number seen. A different value means a new copy happened.
        /// </summary>
        private uint lastSeq;
        /// <summary>
        /// Polls left to try reading the current change. Zero means nothing is pending.
        /// </summary>
        private int triesLeft;
        /// <summary>
        /// The last text and image hash raised or applied. A read equal to one of these isn't
        /// raised again. Setting one clears the other, so copying back the earlier kind is still
        /// reported.
        /// </summary>
        private string lastText = "";
        private string lastImageId = "";
        private bool disposed;

        public ClipboardMonitor()
        {
            // 始めた時にもう載っている内容は送らない
            lastSeq = SequenceNow();
            timer.Interval = 500;
            timer.Tick += (s, e) => Poll();
            timer.Start();
        }

        private static uint SequenceNow()
        {
            // A failing call logs and returns 0, and polling carries on comparing against lastSeq.
            try { return GetClipboardSequenceNumber(); }
            catch (Exception ex)
            {
                Log.Write("クリップボードの変化を確かめられません: " + ex.Message);
                return 0;
            }
        }

        internal void Poll()
        {
            if (disposed) return;
            uint seq = SequenceNow();
            // A new change restarts the budget at ReadTries. At 500 ms per poll, a change is read
            // on up to 6 polls, about 3 s.
            if (seq != lastSeq)
            {
                lastSeq = seq;
                triesLeft = ReadTries;
            }
            // With nothing pending, a poll costs only the sequence check.
            if (triesLeft <= 0) return;
            triesLeft--;
            // ExternalException, meaning the clipboard is held by another program, keeps the
            // remaining tries. Any other exception ends them.
            try
            {
                // 持ち主を先に確かめる。自分が書いた物（遅れて渡すファイルを含む）は中身を読まない
                int pid = ClipboardOwnerPidNow();
                // Content owned by this process, or by another process of the same executable,
                // ends all tries for this change without being read.
                if (pid != 0 && WrittenByOurOwnApp(pid))
                {
                    triesLeft = 0;
                    return;
                }
                System.Collections.Specialized.StringCollection files = Clipboard.GetFileDropList();
                // Files take priority over text and image.
                if (files != null && files.Count > 0)
                {
                    triesLeft = 0;
                    RaiseFiles(files);
                }
                else
                {
                    string text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
                    if (!string.IsNullOrEmpty(text))
                    {
                        triesLeft = 0;
                        // Oversized or repeated text is dropped, but it still ends the tries.
                        if (text.Length > MaxTextLength || text == lastText) return;
                        lastText = text;
                        lastImageId = "";
                        Raise(LocalTextCopied, text);
                        return;
                    }
                    byte[] png = ReadClipboardImage();
                    if (png == null)
                    {
                        // 文字があるのに空なら掴まれていたということ。次の回に読み直す
                        if (text == null) triesLeft = 0;
                        else if (triesLeft <= 0) Log.Write("手元のコピーを読み切れませんでした（他のソフトが掴んでいます）。空は送りません");
                        return;
                    }
                    triesLeft = 0;
                    string id = IdOf(png);
                    // Images compare by the SHA-256 of the normalised PNG, so re-copying the same
                    // pixels isn't raised twice.
                    if (id == lastImageId) return;
                    lastImageId = id;
                    lastText = "";
                    Raise(LocalImageCopied, png);
                }
            }
            catch (ExternalException)
            {
                // 他のソフトが掴んでいる。残りの回数だけ読み直す
                if (triesLeft <= 0) Log.Write("手元のクリップボードを読めませんでした（他のソフトが掴んでいます）");
            }
            catch (Exception ex)
            {
                triesLeft = 0;
                Log.Write("手元のクリップボードを読めませんでした: " + ex.Message);
            }
        }

        private void RaiseFiles(System.Collections.Specialized.StringCollection paths)
        {
            var list = new System.Collections.Generic.List<string>();
            foreach (string p in paths) list.Add(p);
            System.Collections.Generic.List<ClipboardFileEntry> entries;
            // An IOException from FolderTransfer.Collect is logged and the whole offer is dropped.
            try { entries = FolderTransfer.Collect(list); }
            catch (IOException ex)
            {
                Log.Write(ex.Message);
                return;
            }
            var offer = new ClipboardFileOffer();
            // A fresh random token for each offer.
            offer.Token = Guid.NewGuid().ToString("N");
            foreach (ClipboardFileEntry entry in entries)
            {
                // 一番上の普通のファイルは Files、フォルダとその中身は Tree
                if (!entry.IsDirectory && entry.Name.IndexOf('\\') < 0) offer.Files.Add(entry);
                else offer.Tree.Add(entry);
            }
            // Raised only if at least one entry was collected.
            if (offer.EntryCount > 0) Raise(LocalFilesCopied, offer);
        }

        private static void Raise<T>(Action<T> handler, T value)
        {
            if (handler == null) return;
            // Handler exceptions are logged, so a failing subscriber doesn't break polling.
            try { handler(value); }
            catch (Exception ex) { Log.Write("クリップボードの受け渡しに失敗: " + ex.Message); }
        }

        /// <summary>相手から届いた文字を手元のクリップボードへ。送り返さない。</summary>
        public void ApplyRemoteText(string text)
        {
            // 空は相手側の読み取り失敗。手元のクリップボードは消さない
            if (disposed || string.IsNullOrEmpty(text)) return;
            try
            {
                lastText = text;
                lastImageId = "";
                // Copies the data, retrying up to 10 times, 50 ms apart, while the clipboard is
                // busy.
                Clipboard.SetDataObject(text, true, 10, 50);
                // Records the sequence number after its own write, so the next Poll sees no change
                // and doesn't send the text back.
                lastSeq = SequenceNow();
                triesLeft = 0;
                Log.Write(string.Format("相手のコピーを反映しました（{0} 文字）", text.Length));
            }
            catch (Exception ex)
            {
                Log.Write("相手のコピーを反映できませんでした: " + ex.Message);
            }
        }

        /// <summary>相手から届いた画像を手元のクリップボードへ。送り返さない。</summary>
        public void ApplyRemoteImage(byte[] png)
        {
            // The guard is consulted before decoding. A refused image leaves the clipboard
            // unchanged.
            if (disposed || !ClipboardImageGuard.CheckAndLog(png, false)) return;
            try
            {
                lastImageId = IdOf(png);
                lastText = "";
                using (var stream = new MemoryStream(png))
                using (Image image = Image.FromStream(stream))
                using (var bitmap = new Bitmap(image))
                {
                    Clipboard.SetImage(bitmap);
                }
                lastSeq = SequenceNow();
                triesLeft = 0;
                Log.Write("相手のコピー（画像）を反映しました");
            }
            catch (Exception ex)
            {
                Log.Write("相手の画像を反映できませんでした: " + ex.Message);
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            timer.Stop();
            timer.Dispose();
        }

        /// <summary>画像の中身の識別子（SHA-256 の16進）。null なら ""。</summary>
        public static string IdOf(byte[] png)
        {
            if (png == null) return "";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(png);
                var sb = new StringBuilder(hash.Length * 2);
                // Lower-case hex: 64 characters for the 32-byte hash.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// いまクリップボードにある画像を PNG で。無い・読めない・大きすぎる時は null。
        /// 同じ画素なら同じバイト列になるよう、32bpp ARGB にそろえてから符号化する。
        /// </summary>
        public static byte[] ReadClipboardImage()
        {
            // Any failure, including a busy clipboard, returns null. Poll treats that as nothing
            // readable yet.
            try
            {
                if (!Clipboard.ContainsImage()) return null;
                using (Image image = Clipboard.GetImage())
                {
                    if (image == null) return null;
                    byte[] png;
                    // Redrawn onto a same-size 32bpp ARGB bitmap, so identical pixels give
                    // identical PNG bytes and the same IdOf.
                    using (var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
                    using (var stream = new MemoryStream())
                    {
                        using (Graphics g = Graphics.FromImage(bitmap)) g.DrawImage(image, 0, 0, image.Width, image.Height);
                        bitmap.Save(stream, ImageFormat.Png);
                        png = stream.ToArray();
                    }
                    // A size refusal from the guard also returns null.
                    return ClipboardImageGuard.CheckAndLog(png, true) ? png : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>クリップボードの持ち主のプロセス番号。分からなければ 0。</summary>
        public static int ClipboardOwnerPidNow()
        {
            try
            {
                IntPtr owner = GetClipboardOwner();
                // No owner window gives 0 for unknown.
                if (owner == IntPtr.Zero) return 0;
                uint pid;
                // The return value (the thread id) is ignored; only the process id is needed.
                GetWindowThreadProcessId(owner, out pid);
                return (int)pid;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>そのプロセスがこのアプリ（このプロセス、または同じ実行ファイル）か。</summary>
        public static bool WrittenByOurOwnApp(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                string own;
                using (Process current = Process.GetCurrentProcess())
                {
                    // The current process matches directly, without opening it.
                    if (pid == current.Id) return true;
                    own = ImagePathOf(current.Id);
                }
                string other = ImagePathOf(pid);
                // Another process counts as ours only when both image paths are known and equal,
                // ignoring case. If either path can't be read, it isn't ours.
                return own != null && other != null && string.Equals(own, other, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static string ImagePathOf(int pid)
        {
            // Returns null for a process this account can't open.
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                var name = new StringBuilder(1024);
                int size = name.Capacity;
                // size comes back as the number of characters written, which trims the
                // 1024-character buffer.
                return QueryFullProcessImageNameW(process, 0, name, ref size) ? name.ToString(0, size) : null;
            }
            finally
            {
                // The handle is closed even when the query fails.
                CloseHandle(process);
            }
        }
    }
}
