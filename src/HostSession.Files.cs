/*
 * Serves the viewer's file requests: folder and drive listings, downloads, and uploads. Each
 * download runs on its own background thread and streams 64 KiB chunks. Each upload is written to
 * a temporary file and renamed only after its size and SHA-256 match. The receive thread calls the
 * Handle methods in message order, so fileGate guards the two tables that the download threads and
 * StopFiles also touch: the download ids still wanted and the open uploads. An upload goes
 * FilePutBegin, FilePutChunk any number of times, then FilePutEnd, and FileCancel or StopFiles can
 * end either kind at any point by removing its id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ClearRemote {
    // 接続してきた相手とのファイルのやりとり（一覧、受け渡し、コピーしたファイルの知らせ）。
    internal sealed partial class HostSession {
        /// <summary>
        /// 64 KiB (65536 bytes) serves both as the read buffer in SendFile and as the buffer size
        /// given to OpenRead and CreateWrite.
        /// </summary>
        private const int FileChunkSize = 64 * 1024;
        private const string FilesRefused = "この PC ではファイルの送受信が許可されていません";

        /// <summary>
        /// State of one upload: Target is the accepted final path, Temp the partial file, Size the
        /// announced length, and Received the bytes written so far. Stream becomes null once
        /// closed, so Abort skips it.
        /// </summary>
        private sealed class Upload {
            public string Target, Temp;
            public long Size, Received;
            public FileStream Stream;
            public FileSpaceReservation Space;
        }

        private readonly object fileGate = new object();
        /// <summary>
        /// Download ids still wanted. Removing an id is how FileCancel and StopFiles reach a
        /// SendFile thread, which checks the set before every chunk.
        /// </summary>
        private readonly HashSet<int> downloads = new HashSet<int>();
        private readonly Dictionary<int, Upload> uploads = new Dictionary<int, Upload>();
        /// <summary>
        /// Set once by StopFiles and never cleared, so any later DownloadGoing check fails for
        /// every id.
        /// </summary>
        private volatile bool filesStopped;

        /// <summary>
        /// Read on every request, so turning the setting off refuses the very next file message.
        /// </summary>
        private bool FilesAllowed { get { return services.Settings.AllowFileTransfer; } }

        private void StartFiles() {
            services.ClipboardFilesCopied += OnClipboardFilesCopied;
        }

        private void StopFiles() {
            // The flag is raised before the tables are cleared, so a running download stops at its
            // next check. Open uploads are copied out and aborted outside the lock, so deleting
            // temp files does not hold fileGate.
            filesStopped = true;
            services.ClipboardFilesCopied -= OnClipboardFilesCopied;
            List<Upload> open;
            lock (fileGate) {
                downloads.Clear();
                open = new List<Upload>(uploads.Values);
                uploads.Clear();
            }
            foreach (Upload u in open) Abort(u);
        }

        // 受け取った相手は、貼り付けるときに各ファイルを FileGet で取りに来る。
        private void OnClipboardFilesCopied(ClipboardFileOffer offer) {
            try {
                // Nothing is sent for a null or empty offer, or when either clipboard sharing or
                // file transfer is off. Errors are only logged, because this runs from a services
                // event.
                if (offer == null || offer.Files.Count == 0 || !services.Settings.AllowClipboard || !FilesAllowed) return;
                Send(MsgType.ClipboardFiles, offer.Write, SendPriority.Control);
            } catch (Exception ex) {
                Log.Write("コピーしたファイルを知らせられませんでした: " + ex.Message);
            }
        }

        /// <summary>
        /// FileFailed and FilePutAck both carry the id then a string. A FilePutAck with an empty
        /// string means success.
        /// </summary>
        private void SendFileFailed(int id, string message) {
            Send(MsgType.FileFailed, w => { w.Write(id); Wire.WriteStr(w, message); }, SendPriority.Control);
        }

        private void SendPutAck(int id, string error) {
            Send(MsgType.FilePutAck, w => { w.Write(id); Wire.WriteStr(w, error); }, SendPriority.Control);
        }

        // 空のパスはドライブの一覧。失敗は id -1 の FileFailed。
        private void HandleFileList(byte[] msg) {
            string path;
            using (var r = Msg.BodyOf(msg)) path = Wire.ReadStr(r);
            // A list request carries no id, so refusals and failures are reported under id -1.
            if (!FilesAllowed) { SendFileFailed(-1, FilesRefused); return; }
            try {
                var entries = new List<FileEntry>();
                string shown = SignedInUser.AsOperator(() => {
                    // An empty path lists each drive by name only, and the shown path sent back is
                    // also empty.
                    if (path == "") {
                        foreach (DriveInfo d in DriveInfo.GetDrives())
                            entries.Add(new FileEntry { Kind = FileEntryKind.Drive, Name = d.Name });
                        return "";
                    }
                    var dir = new DirectoryInfo(Path.GetFullPath(path));
                    var folders = new List<FileEntry>();
                    var files = new List<FileEntry>();
                    foreach (FileSystemInfo item in dir.GetFileSystemInfos()) {
                        bool isDir = (item.Attributes & FileAttributes.Directory) != 0;
                        (isDir ? folders : files).Add(new FileEntry {
                            Kind = isDir ? FileEntryKind.Directory : FileEntryKind.File,
                            Name = item.Name,
                            Size = isDir ? 0 : LengthOf((FileInfo)item),
                            ModifiedUtcTicks = item.LastWriteTimeUtc.Ticks,
                        });
                    }
                    // Folders come first, then files, each sorted by name ordinal ignoring case:
                    // folders "src" and "Docs" are listed as "Docs", "src".
                    Comparison<FileEntry> byName = (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                    folders.Sort(byName);
                    files.Sort(byName);
                    entries.AddRange(folders);
                    entries.AddRange(files);
                    // The full, normalized directory path is what the viewer gets back as the
                    // shown path.
                    return dir.FullName;
                }, path);
                // Wire layout: shown path, entry count, then per entry a kind byte, name, 64-bit
                // size and last-write ticks in UTC.
                Send(MsgType.FileListResult, w => {
                    Wire.WriteStr(w, shown);
                    w.Write(entries.Count);
                    foreach (FileEntry e in entries) {
                        w.Write((byte)e.Kind);
                        Wire.WriteStr(w, e.Name);
                        w.Write(e.Size);
                        w.Write(e.ModifiedUtcTicks);
                    }
                }, SendPriority.Control);
            } catch (Exception ex) {
                // Any failure, such as a missing folder or denied enumeration, becomes a
                // FileFailed with id -1 and the exception message.
                SendFileFailed(-1, ex.Message);
            }
        }

        // 壊れたリンクなど、大きさの読めない項目があっても一覧は出す。
        private static long LengthOf(FileInfo file) {
            // A length that cannot be read is reported as 0 instead of failing the whole listing.
            try { return file.Length; } catch { return 0; }
        }

        private void HandleFileGet(byte[] msg) {
            int id;
            string path;
            using (var r = Msg.BodyOf(msg)) { id = r.ReadInt32(); path = Wire.ReadStr(r); }
            if (!FilesAllowed) { SendFileFailed(id, FilesRefused); return; }
            // The id is added before the thread starts, so a FileCancel handled right after this
            // message already finds it. A repeated id still in the set shares that single entry.
            lock (fileGate) downloads.Add(id);
            new Thread(() => SendFile(id, path)) { IsBackground = true, Name = "rdh-fileget" }.Start();
        }

        private bool DownloadGoing(int id) {
            lock (fileGate) return !filesStopped && downloads.Contains(id);
        }

        // FileInfo のあと、順番どおりの FileChunk。最後の1個に last を立てる（空のファイルは空の1個）。
        private void SendFile(int id, string path) {
            try {
                // Everything after opening, including the open itself, is inside the try, so any
                // failure reaches the viewer as a FileFailed carrying this id.
                using (FileStream s = SignedInUser.OpenRead(path, FileChunkSize)) {
                    long size = s.Length;
                    string name = Path.GetFileName(path);
                    Send(MsgType.FileInfo, w => { w.Write(id); w.Write(size); Wire.WriteStr(w, name); }, SendPriority.Bulk);
                    byte[] buf = new byte[FileChunkSize];
                    long offset = 0;
                    while (true) {
                        while (DownloadGoing(id) && queue.LaneCount(SendPriority.Bulk) > 3) Thread.Sleep(4);
                        // Checked again after waiting, since a cancel or stop can arrive during
                        // the wait.
                        if (!DownloadGoing(id)) {
                            // 相手に片付けてもらうため、止めたことを知らせる。
                            SendFileFailed(id, "キャンセルしました");
                            return;
                        }
                        int n = s.Read(buf, 0, buf.Length);
                        // For a 100000-byte file, the first read gives 65536 bytes and 0+65536 <
                        // 100000, so it is not last. The second read gives 34464 bytes, and
                        // 65536+34464 = 100000, so it is last. For a 131072-byte file, the second
                        // full chunk ends it, with no extra empty chunk.
                        bool last = n == 0 || offset + n >= size;
                        // WriteBlob is given the whole array, so the copy holds exactly the n
                        // bytes read.
                        byte[] data = new byte[n];
                        Buffer.BlockCopy(buf, 0, data, 0, n);
                        long at = offset;
                        // Chunk layout: id, starting offset, data, and 1 on the final chunk.
                        Send(MsgType.FileChunk, w => { w.Write(id); w.Write(at); Wire.WriteBlob(w, data); w.Write(last ? (byte)1 : (byte)0); }, SendPriority.Bulk);
                        offset += n;
                        if (last) break;
                    }
                }
            } catch (Exception ex) {
                SendFileFailed(id, ex.Message);
            } finally {
                // Runs on success, cancel and failure alike, so the id never stays in the set
                // after the thread ends.
                lock (fileGate) downloads.Remove(id);
            }
        }

        // 一時ファイル名で受け、FilePutEnd の SHA-256 が合ってから本来の名前にする。
        internal void HandleFilePutBegin(byte[] msg) {
            int id;
            string path;
            long size;
            // Begin layout: id, full destination path, announced size in bytes.
            using (var r = Msg.BodyOf(msg)) { id = r.ReadInt32(); path = Wire.ReadStr(r); size = r.ReadInt64(); }
            if (!FilesAllowed) { SendPutAck(id, FilesRefused); return; }
            var u = new Upload { Size = size };
            try {
                string dir = Path.GetDirectoryName(path), name = Path.GetFileName(path), full;
                // The path needs a rooted directory part and a name that TransferPaths.TryLeafName
                // accepts, and the combined path must stay below FolderTransfer.MaxPath. A
                // rejected id gets no entry, so its chunks are dropped and its FilePutEnd is
                // answered as cancelled.
                if (string.IsNullOrEmpty(dir) || !Path.IsPathRooted(dir) || !TransferPaths.TryLeafName(name, dir, out full) || full.Length >= FolderTransfer.MaxPath) {
                    SendPutAck(id, "この名前では受け取れません: " + path);
                    return;
                }
                u.Target = full;
                // Space for the announced size is reserved before the temp file is created.
                u.Space = FileSpaceReservation.Reserve(dir, size);
                u.Temp = FileService.UntakenPath(full + ".rdpart");
                u.Stream = SignedInUser.CreateWrite(u.Temp, FileChunkSize);
            } catch (Exception ex) {
                // Whichever of Space, Temp and Stream were already set get released. Fields still
                // null are skipped.
                Abort(u);
                SendPutAck(id, ex.Message);
                return;
            }
            // Registered only after every step succeeded. No acknowledgement is sent at this
            // point. An entry already under the same id is replaced.
            lock (fileGate) uploads[id] = u;
        }

        internal void HandleFilePutChunk(byte[] msg) {
            int id;
            byte[] data;
            using (var r = Msg.BodyOf(msg)) { id = r.ReadInt32(); data = Wire.ReadBlob(r); }
            Upload u;
            lock (fileGate) uploads.TryGetValue(id, out u);
            if (u == null) return;   // 断った分や取り消した分の残り
            try {
                // Bytes go through the reservation. Received counts them for the size check in
                // HandleFilePutEnd.
                u.Space.Write(u.Stream, data, data.Length);
                u.Received += data.Length;
            } catch (Exception ex) {
                // The entry is removed before aborting, so later chunks for this id are dropped
                // and its FilePutEnd is answered as cancelled.
                lock (fileGate) uploads.Remove(id);
                Abort(u);
                SendPutAck(id, ex.Message);
            }
        }

        internal void HandleFilePutEnd(byte[] msg) {
            int id;
            string sha;
            using (var r = Msg.BodyOf(msg)) { id = r.ReadInt32(); sha = Wire.ReadStr(r); }
            Upload u;
            // Taking and removing in one lock means a FileCancel or StopFiles cannot abort this
            // upload while it is being finished.
            lock (fileGate) { uploads.TryGetValue(id, out u); uploads.Remove(id); }
            // 取り消しが先に届いていたとき。相手がまだ待っていれば、これで終わる。
            if (u == null) { SendPutAck(id, "キャンセルしました"); return; }
            try {
                // The stream is closed before hashing and moving the temp file.
                u.Stream.Dispose();
                u.Stream = null;
                // If 1000 bytes were announced and 900 arrived, this throws, and Abort deletes the
                // temp file.
                if (u.Received != u.Size) throw new IOException("受信したサイズが合いません。");
                // The received hash text is compared ignoring case.
                if (!string.Equals(SignedInUser.AsOperator(() => FileService.Sha256Of(u.Temp), u.Temp), sha, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("受信したファイルの内容が一致しません（SHA-256）。もう一度送ってください。");
                string final = SignedInUser.AsOperator(() => {
                    // The final name comes from UntakenPath at move time, so it can differ from
                    // Target. The resulting name is what gets logged.
                    string free = FileService.UntakenPath(u.Target);
                    File.Move(u.Temp, free);
                    return free;
                }, u.Target);
                // The reservation is released only after the file has its final name.
                u.Space.Dispose();
                Log.Write("ファイルを受け取りました: " + final);
                SendPutAck(id, "");
            } catch (Exception ex) {
                Abort(u);
                SendPutAck(id, ex.Message);
            }
        }

        // 受信中のものは一時ファイルを消し、予約を返す。送信中のものは止める。何度届いてもよい。
        private void HandleFileCancel(byte[] msg) {
            // Unknown ids are harmless. An id can match a download, an upload, or neither.
            int id;
            using (var r = Msg.BodyOf(msg)) id = r.ReadInt32();
            Upload u;
            lock (fileGate) {
                downloads.Remove(id);
                if (uploads.TryGetValue(id, out u)) uploads.Remove(id);
            }
            if (u != null) Abort(u);
        }

        private static void Abort(Upload u) {
            // The stream is closed before the temp file is deleted. Errors from either step are
            // swallowed so the reservation is still released.
            if (u.Stream != null) { try { u.Stream.Dispose(); } catch { } u.Stream = null; }
            if (u.Temp != null) { try { SignedInUser.AsOperator(() => File.Delete(u.Temp), u.Temp); } catch { } }
            if (u.Space != null) u.Space.Dispose();
        }
    }
}
