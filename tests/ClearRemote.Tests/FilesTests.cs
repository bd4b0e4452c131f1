/*
 * Tests file browsing and file transfers between a ViewerSession and a HostSession over loopback,
 * with each test on its own port. The constructor gives every test its own pair of folders under a
 * GUID-named root: "remote" stands for the host's disk and "local" for the viewer's. It also
 * builds a listener that accepts the password "pw". Connect has to run first, because the helpers
 * and the assertions use the viewer it creates. Finish and List turn the viewer's asynchronous
 * events into blocking calls: they subscribe, start the request, and poll with WaitFor until the
 * answer arrives or the time runs out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ClearRemote;
using Xunit;

namespace ClearRemote.Tests
{
    // ファイルのやりとり（ViewerSession ⇔ HostSession、127.0.0.1）。ポートは 15400-15499、フォルダは /tmp/files/tests。
    public class FilesTests : IDisposable
    {
        /// <summary>
        /// Holds the settings the listener and its sessions read. Tests that need other values
        /// change them before calling Connect.
        /// </summary>
        readonly HostServices services = new HostServices();
        readonly HostListener listener;
        /// <summary>
        /// Both are full paths from DirectoryInfo.FullName, so they can be compared directly with
        /// the paths the host reports back, such as shown or CurrentRemoteFolder.
        /// </summary>
        readonly string remote, local;
        /// <summary>
        /// Stays null until Connect runs, which is why Dispose checks it first.
        /// </summary>
        ViewerSession viewer;

        public FilesTests()
        {
            // Turns PointerComfort off for tests and sends the log into the shared test folder.
            PointerComfort.SuppressForTest = true; Log.FilePath = "/tmp/files/tests/test.log";
            // The "N" format gives 32 hex digits with no hyphens. xUnit makes a new instance for
            // each test, so each test gets a fresh root, and file counts such as
            // Directory.GetFiles(remote).Length see only that test's files.
            string root = Path.Combine("/tmp/files/tests", Guid.NewGuid().ToString("N"));
            remote = Directory.CreateDirectory(Path.Combine(root, "remote")).FullName;
            local = Directory.CreateDirectory(Path.Combine(root, "local")).FullName;
            services.Settings.AcceptConnections = true;
            services.Settings.PrivateNetworksOnly = false;
            services.Settings.SetPassword("pw");
            // The listener is only built here. Connect starts it on the port each test picks.
            listener = new HostListener(services);
        }

        public void Dispose()
        {
            // Disposes the viewer before the listener.
            if (viewer != null) viewer.Dispose();
            listener.Dispose();
        }

        /// <summary>
        /// Calls done every 20 ms until it is true. Past the deadline it returns false instead of
        /// throwing, so the caller's Assert.True reports the timeout as a failed test.
        /// </summary>
        static bool WaitFor(Func<bool> done, int ms = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(20); }
            return true;
        }

        void Connect(int port)
        {
            listener.Start(port);
            viewer = new ViewerSession();
            viewer.Connect("127.0.0.1", port, "pw", 5000);
            // Nothing is sent before this check, so a test cannot race the host's start.
            Assert.True(WaitFor(() => viewer.Monitors.Count > 0));   // 画面情報が届いた = ホスト側が開始済み
        }

        string Write(string folder, string name, int size)
        {
            // The Random is seeded with the size, so every run writes the same bytes for a given
            // size. For example, Write(remote, "a.txt", 5) always writes the same five bytes.
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        // 転送が終わるまで待って、エラー（成功は null か ""）を返す。
        string Finish(Func<TransferState> start, Action<TransferState> onProgress = null)
        {
            // mine stays null until start returns. The progress filter checks for that, so
            // progress for this transfer that arrives before start returns is not passed on.
            TransferState mine = null;
            string error = null;
            var finished = new Dictionary<int, string>();   // a refusal can arrive before start() returns
            // Results are stored by transfer id so that another transfer's finish cannot end this
            // wait. Both the handler and the polling lambda take the lock, because the event may
            // be raised on a different thread from the one polling.
            viewer.TransferFinished += (t, e) => { lock (finished) finished[t.Id] = e; };
            if (onProgress != null) viewer.TransferProgress += t => { if (mine != null && t.Id == mine.Id) onProgress(t); };
            mine = start();
            // TryGetValue fills error through its out argument. The wait is 20 seconds rather than
            // the default 10 so that the multi-megabyte transfers have time to finish.
            Assert.True(WaitFor(() => { lock (finished) return finished.TryGetValue(mine.Id, out error); }, 20000));
            return error;
        }

        void List(string path, out string shown, out List<FileEntry> entries, out string failed)
        {
            string s = null, f = null; List<FileEntry> e = null;
            // The two handlers only copy the answer into locals. The wait below ends on whichever
            // of them fires first.
            Action<string, List<FileEntry>> ok = (p, l) => { s = p; e = l; };
            Action<string> no = m => f = m;
            viewer.FileListReceived += ok; viewer.FileListFailed += no;
            viewer.RequestFileList(path);
            Assert.True(WaitFor(() => e != null || f != null));
            // Unsubscribing keeps these closures from catching the answer to a later List call in
            // the same test.
            viewer.FileListReceived -= ok; viewer.FileListFailed -= no;
            shown = s; entries = e; failed = f;
        }

        [Fact]
        public void BrowsingStartsAtTheDrivesOpensFoldersAndGoesUp()
        {
            Connect(15401);
            Directory.CreateDirectory(Path.Combine(remote, "sub"));
            Write(remote, "a.txt", 5);
            string shown, failed; List<FileEntry> entries;

            // An empty path asks for the top level. The answer reports "" as its path and contains
            // drive entries whose names are rooted paths.
            List("", out shown, out entries, out failed);
            Assert.Equal("", shown);
            Assert.Contains(entries, e => e.Kind == FileEntryKind.Drive && Path.IsPathRooted(e.Name));

            List(remote, out shown, out entries, out failed);
            Assert.Equal(remote, shown);
            // The expected order puts the folder sub before the file a.txt. entries[1].Size checks
            // that the five bytes written above are reported.
            Assert.Equal(new[] { "sub", "a.txt" }, entries.Select(e => e.Name));
            Assert.Equal(FileEntryKind.Directory, entries[0].Kind);
            Assert.Equal(5, entries[1].Size);

            // Remote paths are joined with FileService.Combine. The empty sub folder gives an
            // empty list, not a failure.
            List(FileService.Combine(remote, "sub"), out shown, out entries, out failed);
            Assert.Empty(entries);
            // ParentOf applied to remote/sub must lead back to remote, which is how the transfer
            // window goes up one level.
            List(FileTransferForm.ParentOf(shown), out shown, out entries, out failed);
            Assert.Equal(remote, shown);
        }

        [Fact]
        public void DownloadLandsWithTheSameBytesAndReportsProgress()
        {
            Connect(15402);
            string source = Write(remote, "big.bin", 300000);
            string target = Path.Combine(local, "big.bin");
            // Keeps the Done value of the last progress event. Seeing exactly 300000 afterwards
            // shows that the last report covered the whole file.
            long seen = 0;
            Assert.True(string.IsNullOrEmpty(Finish(() => viewer.StartDownload(source, target), t => seen = t.Done)));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
            Assert.Equal(300000, seen);
            // After the download finishes, no .rdpart file may be left next to the target.
            Assert.False(File.Exists(target + ".rdpart"));
        }

        [Fact]
        public void UploadLandsInTheFolderShownWithTheSameBytes()
        {
            Connect(15403);
            string source = Write(local, "up.bin", 200000);
            // An older up.bin already sits in the target folder, so the upload has to pick another
            // name instead of overwriting it.
            File.WriteAllText(Path.Combine(remote, "up.bin"), "old");
            Assert.True(string.IsNullOrEmpty(Finish(() => viewer.StartUpload(source, FileService.Combine(remote, "up.bin")))));
            // 同じ名前は残して (2) を付ける
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(remote, "up (2).bin")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(remote, "up.bin")));
            // Exactly two files shows that no temporary file was left behind on the host.
            Assert.Equal(2, Directory.GetFiles(remote).Length);
        }

        [Fact]
        public void CancellingAnUploadLeavesNoPartialFileOnTheHost()
        {
            Connect(15404);
            // 16 << 20 is 16 MiB. The cancel fires once Done passes 1 << 20 (1048576 bytes), so it
            // lands well before the end.
            string source = Write(local, "huge.bin", 16 << 20);
            TransferState mine = null;
            // mine is set inside the start lambda so the progress callback can hand it to
            // CancelTransfer. This variable is separate from Finish's own mine.
            string error = Finish(() => mine = viewer.StartUpload(source, FileService.Combine(remote, "huge.bin")),
                t => { if (t.Done > (1 << 20)) viewer.CancelTransfer(mine); });
            Assert.Equal("キャンセルしました", error);
            // This polls instead of checking once, because the host may delete its partial file
            // after the viewer has already reported the cancel.
            Assert.True(WaitFor(() => Directory.GetFiles(remote).Length == 0));
        }

        [Fact]
        public void CancellingADownloadStopsTheHostMidway()
        {
            Connect(15405);
            string source = Write(remote, "huge.bin", 16 << 20);
            TransferState mine = null;
            string error = Finish(() => mine = viewer.StartDownload(source, Path.Combine(local, "huge.bin")),
                t => { if (t.Done > 0) viewer.CancelTransfer(mine); });
            Assert.Equal("キャンセルしました", error);
            Assert.True(mine.Done < mine.Total);
            Assert.False(File.Exists(Path.Combine(local, "huge.bin")));
        }

        [Fact]
        public void AMissingFolderOrFileGivesTheHostsReason()
        {
            Connect(15406);
            string shown, failed; List<FileEntry> entries;
            List(Path.Combine(remote, "gone"), out shown, out entries, out failed);
            // The listing failure carries the host's reason, and that reason names the missing
            // folder.
            Assert.Contains("gone", failed);
            string error = Finish(() => viewer.StartDownload(Path.Combine(remote, "gone.txt"), Path.Combine(local, "gone.txt")));
            // A missing source fails the download with a message naming the file, and nothing is
            // created locally.
            Assert.Contains("gone.txt", error);
            Assert.False(File.Exists(Path.Combine(local, "gone.txt")));
        }

        [Fact]
        public void DropsGoIntoTheTransferWindowsFolderAndABadNameIsRefused()
        {
            Connect(15407);
            var window = new FileTransferForm(viewer);
            try
            {
                int lists = 0;
                // Counts every listing. The first one is the drive list the window asks for by
                // itself when it opens.
                viewer.FileListReceived += (path, entries) => lists++;
                window.Show();
                var until = DateTime.UtcNow.AddSeconds(10);
                // 窓が開いたときに自分で頼む一覧（ドライブ）が届いてから、フォルダを開く
                while (lists == 0 && DateTime.UtcNow < until) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
                // Asks for the folder only after the window's own request has been answered, so
                // the drive list cannot overwrite the window's folder. Both loops share the same
                // 10-second deadline.
                viewer.RequestFileList(remote);
                while (window.CurrentRemoteFolder != remote && DateTime.UtcNow < until) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
                // ViewerForm のドロップと同じく、窓が開いているフォルダへ送る
                string folder = window.CurrentRemoteFolder;
                Assert.Equal(remote, folder);
                // CON is a reserved device name on Windows, and the host refuses to receive a file
                // under that name.
                string ok = Write(local, "ok.bin", 1000), bad = Write(local, "CON.txt", 10);
                Assert.True(string.IsNullOrEmpty(Finish(() => viewer.StartUpload(ok, FileService.Combine(folder, "ok.bin")))));
                Assert.Equal(File.ReadAllBytes(ok), File.ReadAllBytes(Path.Combine(remote, "ok.bin")));
                string error = Finish(() => viewer.StartUpload(bad, FileService.Combine(folder, "CON.txt")));
                Assert.StartsWith("この名前では受け取れません", error);
                // Only ok.bin is present, so the refused upload left nothing behind, not even a
                // temporary file.
                Assert.Single(Directory.GetFiles(remote));
            }
            finally { window.Close(); }
        }

        [Fact]
        public void DroppedFilesStillQueuedWhenTheRemoteRestartsAreSentAfterTheReconnect()
        {
            Connect(15414);
            // The ViewerForm is given the same address, port and password it would use to connect
            // again.
            var form = new ViewerForm(viewer, new AppSettings(), new ViewerTarget("127.0.0.1", 15414, "pw"));
            using (var answer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // answers the size question of the drop with OK
                answer.Tick += delegate
                {
                    // The form list is copied with ToArray because clicking OK closes a form,
                    // which would change OpenForms while it is being enumerated.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                        if (f.Text == "ファイルの送信") f.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                };
                answer.Start();
                form.Show();
                try
                {
                    int lists = 0;
                    viewer.FileListReceived += (path, entries) => lists++;
                    // Opens the transfer window through the toolbar button, the way a user would.
                    form.Controls.OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripButton>()).Single(b => b.Text == "ファイル転送").PerformClick();
                    Assert.True(WaitFor(() => { Application.DoEvents(); return lists > 0; }));   // the window's own first list
                    viewer.RequestFileList(remote);
                    Assert.True(WaitFor(() => { Application.DoEvents(); return Application.OpenForms.OfType<FileTransferForm>().Single().CurrentRemoteFolder == remote; }));
                    // 64 << 20 makes big.bin 64 MiB, so reading it for its hash takes long enough
                    // that the restart below happens during that read.
                    string big = Write(local, "big.bin", 64 << 20), small = Write(local, "small.bin", 1000);
                    // Calls the drop handler directly with a FileDrop DataObject that lists both
                    // files.
                    form.OnPictureDragDrop(form, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { big, small }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                    // the remote restarts for an update while big.bin is still being read for its hash
                    form.RequestRemoteUpdate();
                    // Ends the host's side of the session. small.bin must then arrive over the new
                    // connection, which is why the wait is 20 seconds.
                    listener.Sessions[0].Stop();
                    Assert.True(WaitFor(() => { Application.DoEvents(); return File.Exists(Path.Combine(remote, "small.bin")); }, 20000));
                    Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(Path.Combine(remote, "small.bin")));
                }
                finally { form.Close(); }
            }
        }

        [Fact]
        public void WithFileTransferOffListingDownloadAndUploadAreRefused()
        {
            // Set before Connect. The same refusal text then comes back for listing, download and
            // upload alike.
            services.Settings.AllowFileTransfer = false;
            Connect(15408);
            string shown, failed; List<FileEntry> entries;
            List(remote, out shown, out entries, out failed);
            Assert.Equal("この PC ではファイルの送受信が許可されていません", failed);
            string file = Write(remote, "a.bin", 10);
            Assert.Equal(failed, Finish(() => viewer.StartDownload(file, Path.Combine(local, "a.bin"))));
            string up = Write(local, "b.bin", 10);
            Assert.Equal(failed, Finish(() => viewer.StartUpload(up, FileService.Combine(remote, "b.bin"))));
            // The refused upload leaves no file on the host.
            Assert.False(File.Exists(Path.Combine(remote, "b.bin")));
        }

        [Fact]
        public void CopiedFilesAreOfferedAndEachEntryCanBeFetched()
        {
            Connect(15409);
            string source = Write(remote, "copied.bin", 70000);
            ClipboardFileOffer got = null;
            viewer.ClipboardFilesReceived += o => got = o;
            var offer = new ClipboardFileOffer { Token = "t" };
            offer.Files.AddRange(FolderTransfer.Collect(new[] { source }));
            // Raises a host-side copy of the collected files. The viewer has to receive an offer
            // with one entry totalling 70000 bytes.
            services.RaiseClipboardFilesCopied(offer);
            Assert.True(WaitFor(() => got != null));
            ClipboardFileEntry entry = got.Files.Single();
            Assert.Equal(70000, got.TotalBytes);

            TransferState t = null;
            string target = Path.Combine(local, entry.Name);
            // A file with the same name already exists locally. The comparison uses t.LocalPath,
            // the path the download actually wrote, rather than target.
            File.WriteAllText(target, "already here");
            Assert.True(string.IsNullOrEmpty(Finish(() => t = viewer.StartDownload(entry.Path, target, true))));
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(t.LocalPath));
            // Build returns a non-zero handle for one path and IntPtr.Zero for an empty list.
            Assert.NotEqual(IntPtr.Zero, DropFiles.Build(new List<string> { t.LocalPath }));
            Assert.Equal(IntPtr.Zero, DropFiles.Build(new List<string>()));
        }

        [Fact]
        public void AHashMismatchIsRefusedAndNothingIsLeft()
        {
            Connect(15410);
            // From here on the test drives the host's handlers directly, without going through the
            // viewer.
            HostSession host = listener.Sessions[0];
            string target = FileService.Combine(remote, "x.bin");
            // Transfer id 900 ties the begin, chunk and end messages together. The begin message
            // announces the target path and a length of 3 bytes.
            host.HandleFilePutBegin(Msg.Build(MsgType.FilePutBegin, w => { w.Write(900); Wire.WriteStr(w, target); w.Write(3L); }));
            host.HandleFilePutChunk(Msg.Build(MsgType.FilePutChunk, w => { w.Write(900); Wire.WriteBlob(w, new byte[] { 1, 2, 3 }); }));
            Assert.Single(Directory.GetFiles(remote));   // 一時ファイル
            // The end message carries a 64-character hash that is not the hash of the bytes sent.
            // The folder must then be empty, so the temporary file is removed rather than kept.
            host.HandleFilePutEnd(Msg.Build(MsgType.FilePutEnd, w => { w.Write(900); Wire.WriteStr(w, new string('0', 64)); }));
            Assert.Empty(Directory.GetFiles(remote));
        }

        [Fact]
        public void AnUploadLargerThanTheFreeSpaceIsRefusedBeforeWriting()
        {
            Connect(15411);
            string source = Write(local, "five.bin", 5000);
            // The hook makes the host see 1000 bytes free, so the 5000-byte upload must be refused
            // before anything is written. The finally block clears the hook so that other tests
            // see the real free space.
            FileSpaceReservation.FreeSpaceForTest = dir => 1000;
            try
            {
                string error = Finish(() => viewer.StartUpload(source, FileService.Combine(remote, "five.bin")));
                Assert.StartsWith("保存先の空き容量が不足しています", error);
                Assert.Empty(Directory.GetFiles(remote));
            }
            finally { FileSpaceReservation.FreeSpaceForTest = null; }
        }

        [Fact]
        public void TheFirstDragOutOfTheTransferListReceivesTheFile()
        {
            Connect(15412);
            string source = Write(remote, "drag.bin", 3000);
            var window = new FileTransferForm(viewer);
            try
            {
                int lists = 0;
                viewer.FileListReceived += (path, entries) => lists++;
                window.Show();
                Assert.True(WaitFor(() => { Application.DoEvents(); return lists > 0; }));   // the window's own first list
                viewer.RequestFileList(remote);
                var list = window.Controls.OfType<ListView>().Single();
                Assert.True(WaitFor(() => { Application.DoEvents(); return window.CurrentRemoteFolder == remote && list.Items.Count == 1; }));   // not the drive list, which may hold one drive too
                TransferState got = null;
                viewer.TransferFinished += (t, e) => got = t;
                // OnItemDrag is protected on ListView, so reflection raises it the way a mouse
                // drag on the single item would.
                typeof(ListView).GetMethod("OnItemDrag", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(list, new object[] { new ItemDragEventArgs(MouseButtons.Left, list.Items[0]) });
                Assert.True(WaitFor(() => got != null));
                Application.DoEvents();   // the window's own finish, so that it closes without asking
                // The dragged file is downloaded into a ClearRemote folder under the system temp
                // path, with the same bytes as the source.
                Assert.StartsWith(Path.Combine(Path.GetTempPath(), "ClearRemote"), got.LocalPath);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(got.LocalPath));
            }
            finally { window.Close(); }
        }
    }
}
