/*
 * Keeps one viewer connection to a remote PC. Connect opens TCP with its own timeout, runs the
 * SecureChannel handshake, then starts a send thread, a receive thread and a ping thread. The
 * receive thread reads each message, dispatches it by type to the frame decoder, the screen and
 * permission fields or an event, and updates throughput and frame-rate figures, so event handlers
 * run on that thread. Public Send and transfer methods only enqueue onto a two-lane SendQueue that
 * the send thread drains into the channel. File transfers live in a dictionary keyed by id under
 * transferGate until FinishTransfer removes them. Close and Dispose clear running, close the queue
 * and the socket, and so end the loops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Drawing;

namespace ClearRemote {
    /// <summary>
    /// 接続先PCへの1本の接続。受信スレッドで画面を受け取り、送信スレッドでポインタ／キー入力を送る。
    /// フレームの復号は受信スレッド、画面への反映はUI側で行う。
    /// </summary>
    internal sealed class ViewerSession : IDisposable {
        /// <summary>
        /// Created by Connect and null before it, which Close and Dispose check before closing it.
        /// </summary>
        private TcpClient client;
        /// <summary>
        /// Set by the handshake in Connect; afterwards SendLoop only sends on it and ReceiveLoop
        /// only receives from it.
        /// </summary>
        private SecureChannel channel;
        private Thread receiveThread, sendThread, pingThread;
        /// <summary>
        /// Read without a lock by the send, receive, ping and upload threads. It becomes true only
        /// after a successful handshake, and Close returns at once while it is false.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Holds built messages in a Control lane and a Bulk lane; SendLoop treats a null from Take
        /// as the end of sending.
        /// </summary>
        private readonly SendQueue queue = new SendQueue();
        /// <summary>
        /// Every entry is added by StartDownload or StartUpload and removed only by FinishTransfer,
        /// always under transferGate.
        /// </summary>
        private readonly Dictionary<int, TransferState> transfers = new Dictionary<int, TransferState>();
        private readonly object transferGate = new object();
        /// <summary>
        /// Monotonic millisecond base for the stats window and for ping stamps; the Pong handler
        /// subtracts the echoed stamp from this same clock.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Starts at 1 and is only incremented under transferGate, so ids are positive; FileFailed
        /// treats a negative id as not belonging to a transfer.
        /// </summary>
        private int nextTransferId = 1;
        /// <summary>
        /// Added to with Interlocked on the receive thread and read with Interlocked.Read in
        /// UpdateStats.
        /// </summary>
        private long bytesIn;
        /// <summary>
        /// The window fields are set in Connect before the threads start and afterwards touched
        /// only by UpdateStats on the receive thread.
        /// </summary>
        private long statsWindowStart;
        private long bytesAtWindowStart;
        private int framesThisWindow;

        /// <summary>
        /// Frame messages are applied here on the receive thread, and its LastDirty rectangle is
        /// what FrameApplied reports.
        /// </summary>
        public FrameDecoder Decoder = new FrameDecoder();
        /// <summary>
        /// ScreenInfo replaces this with a new list; a later ScreenLayout rewrites positions of the
        /// current list's entries in place.
        /// </summary>
        public List<RemoteMonitor> Monitors = new List<RemoteMonitor>();
        /// <summary>
        /// Set from each Pong, clamped so it never goes below zero.
        /// </summary>
        public int RttMs { get; private set; }
        public double KbpsIn { get; private set; }
        public int Fps { get; private set; }
        /// <summary>
        /// Copied from the channel right after the handshake.
        /// </summary>
        public bool PasswordProtected { get; private set; }

        /// <summary>接続先PCの名前。</summary>
        public string RemoteMachine = "";
        /// <summary>接続先が共有している範囲。</summary>
        public int VirtualLeft, VirtualTop, VirtualWidth, VirtualHeight;
        /// <summary>いま映している接続先の画面番号。</summary>
        public int CurrentMonitor;
        /// <summary>
        /// Size reported in the latest ScreenInfo message.
        /// </summary>
        public int RemoteWidth, RemoteHeight;
        /// <summary>操作が許されているか。</summary>
        public bool RemoteAllowsInput = true;
        /// <summary>
        /// Like RemoteAllowsInput, it stays true until the first ScreenInfo sets it from a byte.
        /// </summary>
        public bool RemoteAllowsClipboard = true;
        public bool RemoteAllowsFiles = true;

        /// <summary>
        /// True from a successful handshake until Close or Dispose.
        /// </summary>
        public bool IsConnected { get { return running; } }

        // --- イベント ---
        public event Action ScreenInfoChanged;
        /// <summary>
        /// Raised on the receive thread after each Frame with the decoder's last dirty rectangle.
        /// </summary>
        public event Action<System.Drawing.Rectangle> FrameApplied;
        public event Action<int, int, bool, CursorShape> CursorMoved;
        /// <summary>
        /// Casts a wire byte to a cursor shape; any byte above the Help value becomes Arrow, for
        /// example a byte of 200.
        /// </summary>
        public static CursorShape ShapeFromWire(byte b) {
            return (b <= (byte)CursorShape.Help) ? (CursorShape)b : CursorShape.Arrow;
        }
        public event Action<string> ClipboardReceived;

        /// <summary>接続先からクリップボードの画像が送られてきた。</summary>
        public event Action<byte[]> ClipboardImageReceived;
        /// <summary>
        /// Raised with the offer parsed by ClipboardFileOffer.Read.
        /// </summary>
        public event Action<ClipboardFileOffer> ClipboardFilesReceived;
        /// <summary>一覧の取得に失敗した。</summary>
        public event Action<string> FileListFailed;
        public event Action<string> HintReceived;          // 接続先からのお知らせ（画質の自動調整の結果など）
        /// <summary>
        /// Raised by Close with its reason; an exception from a handler is swallowed.
        /// </summary>
        public event Action<string> Disconnected;
        public event Action<string, List<FileEntry>> FileListReceived;
        public event Action<TransferState> TransferProgress;
        public event Action<TransferState, string> TransferFinished;

        /// <summary>
        /// When set, the ping loop keeps sleeping once a second but enqueues nothing, so RttMs is
        /// left as it is.
        /// </summary>
        internal static bool SuppressPingForTest;
        /// <summary>
        /// Order matters here: connect with a timeout, handshake with a bounded read, restore
        /// unbounded reads, and only then set running and start threads, because each loop exits as
        /// soon as it sees running false. Any exception leaves no threads started.
        /// </summary>
        public void Connect(string host, int port, string password, int timeoutMs) {
            client = new TcpClient();
            // TcpClient.Connect は OS 任せ（約20〜30秒）で返ってこない。指定した時間で諦める
            var ar = client.BeginConnect(host, port, null, null);
            // When the wait times out, the socket is closed and an IOException reports host and
            // port.
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) {
                try { client.Close(); }
                catch { }
                throw new IOException(String.Format("{0}:{1} に接続できません（応答がありません）", host, port));
            }
            // Rethrows a failed connect, such as a refused one, that finished within the timeout.
            client.EndConnect(ar);
            // Input messages are small, so disabling Nagle batching sends each one at once.
            client.NoDelay = true;
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 20000; // 握手の間だけ読み取りに時間制限をかける。握手が終わったら戻す
            channel = SecureChannel.Connect(stream, password);   // パスワードが違えばここで例外
            stream.ReadTimeout = Timeout.Infinite;
            PasswordProtected = channel.PasswordVerified;
            running = true;
            // The first stats window begins at connect time, so the first figures cover at least
            // one second of traffic.
            statsWindowStart = clock.ElapsedMilliseconds;

            // Background threads, so they do not keep the process alive.
            sendThread = new Thread(SendLoop) { IsBackground = true, Name = "rdv-send" };
            receiveThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "rdv-recv" };
            pingThread = new Thread(PingLoop) { IsBackground = true, Name = "rdv-ping" };
            sendThread.Start();
            receiveThread.Start();
            pingThread.Start();
        }

        /// <summary>
        /// May be called from the send or receive thread on an error, from the receive thread on a
        /// Notice, or from the UI. It does not wait for the threads to end, and Disconnected is
        /// raised on the calling thread.
        /// </summary>
        public void Close(string reason) {
            if (!running) return;
            // 接続先に「切れた」と伝えたい。返事は待たず、送り出されるのを少しだけ待つ
            try {
                var sw = Stopwatch.StartNew();
                // Polls every 10 ms for at most 300 ms, so about 30 checks before giving up on the
                // Control lane emptying.
                while (sw.ElapsedMilliseconds < 300 && queue.LaneCount(SendPriority.Control) > 0)
                    Thread.Sleep(10);
            } catch { }
            // Cleared before closing the queue and socket, so the errors those closes cause in the
            // loops are not reported as a second close.
            running = false;
            queue.Close();                 // 送信スレッドが抜ける
            try { if (client != null) client.Close(); } catch { }   // これで受信スレッドも抜ける
            var h = Disconnected;
            if (h != null) try { h(reason); } catch { }
        }

        /// <summary>
        /// The only writer to the channel, so messages go out one at a time in the order the queue
        /// yields them.
        /// </summary>
        private void SendLoop() {
            try {
                while (running) {
                    byte[] msg = queue.Take();
                    if (msg == null) break;
                    channel.Send(msg);
                }
            } catch (Exception ex) {
                // An error after running is cleared comes from the close itself and is ignored.
                if (running) Close("送信エラー: " + ex.Message);
            }
        }

        /// <summary>
        /// Enqueues the current clock stamp once a second on the Control lane; the Pong reply turns
        /// it into RttMs. Exceptions are ignored so one failed send does not stop pinging, and the
        /// loop can sleep up to a second after a close before it exits.
        /// </summary>
        private void PingLoop() {
            while (running) {
                try {
                    if (!SuppressPingForTest) {
                        long stamp = clock.ElapsedMilliseconds;
                        Send(MsgType.Ping, w => w.Write(stamp), SendPriority.Control);
                    }
                } catch { }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// A null from Receive means the remote side closed the connection. Each message is counted
        /// in bytesIn before dispatch, and stats are refreshed only when a message arrives.
        /// </summary>
        private void ReceiveLoop() {
            try {
                while (running) {
                    byte[] msg = channel.Receive();
                    if (msg == null) { Close("接続が閉じられました"); break; }
                    Interlocked.Add(ref bytesIn, msg.Length);
                    Dispatch(msg);
                    UpdateStats();
                }
            } catch (Exception ex) {
                if (running) Close(ex.Message);
            }
        }

        /// <summary>
        /// Recomputes KbpsIn and Fps only once at least 1000 ms have passed since the window began,
        /// then starts a new window.
        /// </summary>
        private void UpdateStats() {
            long now = clock.ElapsedMilliseconds;
            long window = now - statsWindowStart;
            if (window < 1000) return;
            long total = Interlocked.Read(ref bytesIn);
            // Bits per millisecond equals kilobits per second: 500000 bytes over a 1250 ms window
            // gives 500000 * 8 / 1250 = 3200.
            KbpsIn = (total - bytesAtWindowStart) * 8.0 / window;
            // Integer arithmetic truncates: 30 frames over 1250 ms gives 30000 / 1250 = 24, and 31
            // frames gives 24 as well.
            Fps = (int)(framesThisWindow * 1000 / window);
            bytesAtWindowStart = total;
            framesThisWindow = 0;
            statsWindowStart = now;
        }

        /// <summary>
        /// When a layout has been received, sets the shared virtual rectangle and moves each
        /// monitor found in it into coordinates relative to the layout origin. For example, with
        /// layoutLeft -1920 a monitor at Left 0 gets Left 1920. Monitors missing from the layout
        /// keep what ScreenInfo gave them.
        /// </summary>
        private void PublishMonitors(List<RemoteMonitor> list) {
            if (haveLayout) {
                VirtualLeft = layoutLeft; VirtualTop = layoutTop;
                VirtualWidth = layoutWidth; VirtualHeight = layoutHeight;
                Rectangle r;
                // ScreenInfo（ディスプレイ1台ずつのサイズ）は先に届くので、後から届いた配置で上書きする。
                foreach (var m in list) {
                    if (layout.TryGetValue(m.Index, out r)) {
                        m.Left = r.Left - layoutLeft;
                        m.Top = r.Top - layoutTop;
                        m.Width = r.Width; m.Height = r.Height;
                        m.HasPosition = true;
                        // The primary is the monitor whose unshifted rectangle starts at 0,0, and
                        // only when its index is not negative.
                        m.IsPrimary = m.Index >= 0 && r.Left == 0 && r.Top == 0;
                    }
                }
            }
            // The new list is assigned before ScreenInfoChanged is raised, so handlers read the
            // updated Monitors.
            Monitors = list;
            var h = ScreenInfoChanged;
            if (h != null) h();
        }

        /// <summary>
        /// Lets tests feed a raw message through the same dispatch without a socket.
        /// </summary>
        internal void DispatchForTest(byte[] message) { Dispatch(message); }
        /// <summary>
        /// Chooses a handler by message type; any type without a case is ignored. Each case reads
        /// its body in wire order, so the read sequence must match what the remote side writes.
        /// </summary>
        private void Dispatch(byte[] message) {
            switch (Msg.TypeOf(message)) {
                case MsgType.Frame:
                    Decoder.Apply(message);
                    // Counted for the Fps figure in UpdateStats.
                    framesThisWindow++;
                    if (FrameApplied != null) FrameApplied(Decoder.LastDirty);
                    break;

                case MsgType.Cursor:
                    using (var r = Msg.BodyOf(message)) {
                        int x = r.ReadInt32(), y = r.ReadInt32();
                        bool vis = r.ReadByte() != 0; 
                        CursorShape shape = CursorShape.Arrow;
                        // The shape byte is optional; when the body ends after the visibility byte
                        // the shape stays Arrow.
                        if (r.BaseStream.Position < r.BaseStream.Length)
                            shape = ShapeFromWire(r.ReadByte()); 
                        if (CursorMoved != null) CursorMoved(x, y, vis, shape);
                    }
                    break;

                case MsgType.Pong:
                    using (var r = Msg.BodyOf(message)) {
                        long sent = r.ReadInt64();
                        // Uses the stamp echoed back from PingLoop; Math.Max keeps the result at
                        // zero or above.
                        RttMs = (int)Math.Max(0, clock.ElapsedMilliseconds - sent);
                    }
                    break;

                case MsgType.ScreenInfo:
                    using (var r = Msg.BodyOf(message)) {
                        // Wire order is a monitor count, then name, index, width and height per
                        // monitor, then current monitor, remote size, three permission bytes and
                        // the machine name.
                        int n = r.ReadInt32();
                        var list = new List<RemoteMonitor>();
                        for (int i = 0; i < n; i++) {
                            var m = new RemoteMonitor();
                            m.Name = Wire.ReadStr(r);
                            m.Index = r.ReadInt32();
                            m.Width = r.ReadInt32();
                            m.Height = r.ReadInt32();
                            list.Add(m);
                        }
                        CurrentMonitor = r.ReadInt32();
                        RemoteWidth = r.ReadInt32();
                        RemoteHeight = r.ReadInt32();
                        RemoteAllowsInput = r.ReadByte() != 0;
                        RemoteAllowsClipboard = r.ReadByte() != 0;
                        RemoteAllowsFiles = r.ReadByte() != 0;
                        RemoteMachine = Wire.ReadStr(r);
                        // All fields are set before this call, so ScreenInfoChanged handlers see
                        // them; a layout received earlier is applied to this new list as well.
                        PublishMonitors(list);
                    }
                    break;

                case MsgType.Clipboard:
                    using (var r = Msg.BodyOf(message)) {
                        string text = Wire.ReadStr(r);
                        if (ClipboardReceived != null) ClipboardReceived(text);
                    }
                    break;
                case MsgType.ClipboardImage:
                    using (var r = Msg.BodyOf(message)) { var png = Wire.ReadBlob(r); if (ClipboardImageReceived != null) ClipboardImageReceived(png); }
                    break;
                case MsgType.ClipboardFiles:
                    using (var r = Msg.BodyOf(message)) { var offer = ClipboardFileOffer.Read(r); if (ClipboardFilesReceived != null) ClipboardFilesReceived(offer); }
                    break;
                case MsgType.FileListResult:
                    using (var r = Msg.BodyOf(message)) {
                        string path = Wire.ReadStr(r);
                        int count = r.ReadInt32();
                        var list = new List<FileEntry>(count);
                        for (int i = 0; i < count; i++) {
                            var e = new FileEntry();
                            // The kind byte is cast directly to FileEntryKind.
                            e.Kind = (FileEntryKind)r.ReadByte();
                            e.Name = Wire.ReadStr(r);
                            e.Size = r.ReadInt64();
                            e.ModifiedUtcTicks = r.ReadInt64();
                            list.Add(e);
                        }
                        if (FileListReceived != null) FileListReceived(path, list);
                    }
                    break;

                case MsgType.FileInfo:
                    using (var r = Msg.BodyOf(message)) {
                        int id = r.ReadInt32();
                        long size = r.ReadInt64();
                        string name = Wire.ReadStr(r);
                        // Updates total size and display name only for a transfer still
                        // registered; other ids are ignored.
                        TransferState t; lock (transferGate) transfers.TryGetValue(id, out t);
                        if (t != null) { t.Total = size; t.DisplayName = name; RaiseProgress(t); }
                    }
                    break;

                case MsgType.ScreenLayout:
                    using (var r = Msg.BodyOf(message)) {
                        // The layout is cleared before reading, so monitors left out of this
                        // message lose their old position; a repeated index keeps its last
                        // rectangle. The current Monitors list is then republished with it.
                        layoutLeft = r.ReadInt32(); layoutTop = r.ReadInt32();
                        layoutWidth = r.ReadInt32(); layoutHeight = r.ReadInt32();
                        layout.Clear();
                        int n = r.ReadInt32();
                        for (int i = 0; i < n; i++) {
                            int index = r.ReadInt32(), left = r.ReadInt32(), top = r.ReadInt32(),
                                w = r.ReadInt32(), h = r.ReadInt32();
                            layout[index] = new System.Drawing.Rectangle(left, top, w, h);
                        }
                        haveLayout = true;
                        PublishMonitors(Monitors);
                    }
                    break;

                case MsgType.Hint:
                    using (var r = Msg.BodyOf(message)) {
                        string text = Wire.ReadStr(r);
                        Log.Write("接続先からのお知らせ: " + text);
                        if (HintReceived != null) HintReceived(text);
                    }
                    break;

                case MsgType.Notice:
                    // 接続先が続けられない理由。
                    using (var r = Msg.BodyOf(message)) { string why = Wire.ReadStr(r); Log.Write("接続先からの通知: " + why); Close(why); }
                    break;

                case MsgType.FileChunk:
                    HandleChunk(message);
                    break;

                // Only affects uploads. A non-empty error ends the transfer with that error; an
                // empty one ends it successfully only once every byte has been queued.
                case MsgType.FilePutAck:
                    using (var r = Msg.BodyOf(message)) {
                        int id = r.ReadInt32();
                        string error = Wire.ReadStr(r);
                        TransferState t; lock (transferGate) transfers.TryGetValue(id, out t);
                        if (t != null && t.Upload) {
                            if (!String.IsNullOrEmpty(error)) FinishTransfer(t, error);
                            else if (t.Done >= t.Total && t.Total >= 0) FinishTransfer(t, null);   // 空のファイル
                        }
                    }
                    break;

                case MsgType.FileFailed:
                    using (var r = Msg.BodyOf(message)) {
                        int id = r.ReadInt32();
                        string error = Wire.ReadStr(r);
                        TransferState t = null;
                        // A negative id, or an id with no registered transfer, sends the error to
                        // FileListFailed instead.
                        if (id >= 0) lock (transferGate) transfers.TryGetValue(id, out t);
                        if (t != null) FinishTransfer(t, error);
                        else {
                            Log.Write("リモート側のエラー: " + error);
                            var h = FileListFailed; if (h != null) h(error);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// After a close the message is dropped without error. The body action may be null for
        /// messages with no payload.
        /// </summary>
        private void Send(MsgType type, Action<BinaryWriter> body, SendPriority priority) {
            if (!running) return;
            queue.Enqueue(Msg.Build(type, body), priority);
        }

        public void SendMouseMove(int x, int y) {
            Send(MsgType.MouseMove, w => { w.Write(x); w.Write(y); }, SendPriority.Control);
        }
        public void SendMouseButton(int x, int y, MouseButtonFlag button, bool down) {
            Send(MsgType.MouseButton, w => { w.Write(x); w.Write(y); w.Write((byte)button); w.Write(down ? (byte)1 : (byte)0); }, SendPriority.Control);
        }
        public void SendMouseWheel(int x, int y, int delta, bool horizontal) {
            Send(MsgType.MouseWheel, w => { w.Write(x); w.Write(y); w.Write(delta); w.Write(horizontal ? (byte)1 : (byte)0); }, SendPriority.Control);
        }
        /// <summary>
        /// Writes the virtual key and scan code as two ushorts, then the extended and down flags as
        /// one byte each.
        /// </summary>
        public void SendKey(ushort vk, ushort scan, bool extended, bool down) {
            Send(MsgType.Key, w => { w.Write(vk); w.Write(scan); w.Write(extended ? (byte)1 : (byte)0); w.Write(down ? (byte)1 : (byte)0); }, SendPriority.Control);
        }
        public void SendTaskManager() { Send(MsgType.TaskManager, null, SendPriority.Control); }
        public void SendShowDesktop() { Send(MsgType.ShowDesktop, null, SendPriority.Control); }
        public void SendUpdateNow() { Send(MsgType.UpdateNow, null, SendPriority.Control); }
        /// <summary>
        /// Records the monitor index for tests, then sends the preset as one byte followed by the
        /// index.
        /// </summary>
        public void SendConfig(QualityPreset preset, int monitorIndex) {
            LastConfigMonitorForTest = monitorIndex;
            Send(MsgType.SetConfig, w => { w.Write((byte)preset); w.Write(monitorIndex); }, SendPriority.Control);
        }
        public void RequestKeyframe() { Send(MsgType.RequestKeyframe, null, SendPriority.Control); }

        public void SendClipboardImage(byte[] png) {
            // Null or empty images are not sent.
            if (png == null || png.Length == 0) return;
            Send(MsgType.ClipboardImage, w => Wire.WriteBlob(w, png), SendPriority.Control);
        }

        public void SendClipboard(string text) {
            Send(MsgType.Clipboard, w => Wire.WriteStr(w, text), SendPriority.Control);
        }

        /* ---------------- ファイル ---------------- */

        public void RequestFileList(string path) {
            Send(MsgType.FileList, w => Wire.WriteStr(w, path), SendPriority.Control);
        }

        /// <summary>
        /// Handler exceptions are swallowed so they cannot abort a download write or the upload
        /// loop; it runs on the receive thread for downloads and the upload thread for uploads.
        /// </summary>
        private void RaiseProgress(TransferState t) {
            var h = TransferProgress;
            if (h != null) { try { h(t); } catch { } }
        }
        /// <summary>
        /// Removing the id under the lock decides which caller finishes: only the one whose Remove
        /// succeeds closes the stream and raises TransferFinished, so completion, error and cancel
        /// paths cannot finish a transfer twice. An error marks the transfer cancelled.
        /// </summary>
        private void FinishTransfer(TransferState t, string error) {
            bool first;
            lock (transferGate) first = transfers.Remove(t.Id);
            if (!first) return;   // 二重に片付かないように
            if (!String.IsNullOrEmpty(error)) t.Cancelled = true;
            if (t.Stream != null) { try { t.Stream.Dispose(); } catch { } t.Stream = null; }
            var h = TransferFinished;
            if (h != null) { try { h(t, error); } catch { } }
        }

        public TransferState StartDownload(string remotePath, string localPath) { return StartDownload(remotePath, localPath, false); }
        /// <summary>
        /// Registers the transfer before opening the part file; when opening fails, the transfer is
        /// finished with that error and returned without asking for the file. Otherwise it returns
        /// at once and chunks arrive through HandleChunk.
        /// </summary>
        public TransferState StartDownload(string remotePath, string localPath, bool avoidOverwrite) {
            TransferState t = new TransferState();
            lock (transferGate) { t.Id = nextTransferId++; transfers[t.Id] = t; }
            t.AvoidOverwrite = avoidOverwrite;   // 保存するファイル名が決まるのは受信が終わってからなので、ここで覚えておく
            t.Upload = false;
            t.RemotePath = remotePath;
            t.LocalPath = localPath;
            t.DisplayName = Path.GetFileName(localPath);
            // 名前は.rdpartに入れておく。中途半端なファイルが同じ場所にできるのを避ける
            try { t.Stream = new FileStream(localPath + ".rdpart", FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024); }
            catch (Exception ex) { FinishTransfer(t, ex.Message); return t; }
            // Copied into a local so the lambda captures a plain value.
            int id = t.Id;
            Send(MsgType.FileGet, w => { w.Write(id); Wire.WriteStr(w, remotePath); }, SendPriority.Control);
            return t;
        }

        /// <summary>
        /// Writes each chunk at the stream's current position in arrival order. On the last chunk
        /// it closes the part file and moves it to its final name.
        /// </summary>
        private void HandleChunk(byte[] message) {
            using (var r = Msg.BodyOf(message)) {
            int id = r.ReadInt32(); long offset = r.ReadInt64();
            byte[] data = Wire.ReadBlob(r);
            bool last = r.ReadByte() != 0;
            TransferState t; lock (transferGate) transfers.TryGetValue(id, out t);
            // Chunks for unknown or already finished transfers are ignored.
            if (t == null || t.Stream == null) return;
            if (t.Cancelled) {   // こちらのほうが先にやめた。接続先にも知らせる
                Send(MsgType.FileCancel, w => w.Write(id), SendPriority.Control);
                try { t.Stream.Dispose(); } catch { }
                t.Stream = null;
                // The partial file is removed when the download was cancelled.
                try { File.Delete(t.LocalPath + ".rdpart"); } catch { }
                FinishTransfer(t, "キャンセルしました");
                return;
            }
            try {
                t.Stream.Write(data, 0, data.Length);
                t.Done += data.Length;
                RaiseProgress(t);
                if (last) {
                    t.Stream.Dispose();
                    t.Stream = null;
                    // With AvoidOverwrite the name comes from FileService.UntakenPath; otherwise
                    // an existing file at the target is deleted so File.Move can take its place.
                    string target = t.AvoidOverwrite ? FileService.UntakenPath(t.LocalPath) : t.LocalPath;
                    if (!t.AvoidOverwrite && File.Exists(target)) File.Delete(target);
                    File.Move(t.LocalPath + ".rdpart", target);
                    if (target != t.LocalPath) {
                        Log.Write("同名のファイルがあったため、名前を変えて保存しました: " + Path.GetFileName(target));
                        t.LocalPath = target; t.DisplayName = Path.GetFileName(target);
                    }
                    FinishTransfer(t, null);
                }
            } catch (Exception ex) {
                // Any write, delete or move failure ends the transfer with the exception's
                // message.
                FinishTransfer(t, ex.Message);
            }
            }
        }

        /// <summary>
        /// Returns at once; a worker thread hashes the whole file, sends a begin message with the
        /// size, queues chunks of up to 64 KiB on the Bulk lane, then an end message carrying the
        /// SHA-256. Success is reported later by FilePutAck, not by this thread.
        /// </summary>
        public TransferState StartUpload(string localPath, string remotePath) {
            TransferState t = new TransferState();
            lock (transferGate) { t.Id = nextTransferId++; transfers[t.Id] = t; }
            t.Upload = true;
            t.LocalPath = localPath;
            t.RemotePath = remotePath;
            t.DisplayName = Path.GetFileName(localPath);
            new Thread(() => {
                try {
                    string sha = FileService.Sha256Of(localPath);
                    using (FileStream s = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024)) {
                        t.Total = s.Length;
                        int id = t.Id;
                        long size = s.Length;
                        Send(MsgType.FilePutBegin, w => { w.Write(id); Wire.WriteStr(w, remotePath); w.Write(size); }, SendPriority.Control);
                        byte[] buf = new byte[64 * 1024];
                        int n;
                        while (running && !t.Cancelled && (n = s.Read(buf, 0, buf.Length)) > 0) {
                            while (running && queue.LaneCount(SendPriority.Bulk) > 3) Thread.Sleep(4);   // いっぱいにして待たせない
                            // The slice holds exactly n bytes, since the last read may fill only
                            // part of the buffer.
                            byte[] slice = new byte[n];
                            Buffer.BlockCopy(buf, 0, slice, 0, n);
                            Send(MsgType.FilePutChunk, w => { w.Write(id); Wire.WriteBlob(w, slice); }, SendPriority.Bulk);
                            t.Done += n;
                            RaiseProgress(t);
                        }
                        // A cancel seen by the loop tells the remote side and finishes the
                        // transfer here instead of sending the end message.
                        if (t.Cancelled) {
                            Send(MsgType.FileCancel, w => w.Write(id), SendPriority.Control);
                            FinishTransfer(t, "キャンセルしました");
                            return;
                        }
                        // Queued on the Bulk lane, the same lane as the chunks.
                        Send(MsgType.FilePutEnd, w => { w.Write(id); Wire.WriteStr(w, sha); }, SendPriority.Bulk);
                    }
                } catch (Exception ex) {
                    FinishTransfer(t, ex.Message);
                }
            }) { IsBackground = true, Name = "rdv-upload" }.Start();
            return t;
        }

        /// <summary>
        /// Only sets the flag and notifies the remote side; a download is cleaned up when its next
        /// chunk arrives, an upload when its loop next checks the flag.
        /// </summary>
        public void CancelTransfer(TransferState t) {
            if (t == null) return;
            t.Cancelled = true;
            // 接続先にはすぐ知らせる。こちらのファイルの後始末は受信・送信スレッドに任せる
            int id = t.Id;
            Send(MsgType.FileCancel, w => w.Write(id), SendPriority.Control);
        }

        /// <summary>
        /// Unlike Close, it neither waits for queued messages nor raises Disconnected, and it
        /// closes open transfer streams without raising TransferFinished.
        /// </summary>
        public void Dispose() {
            running = false;
            queue.Close();
            try { if (client != null) client.Close(); } catch { }
            try { if (channel != null) channel.Dispose(); } catch { }
            Decoder.Dispose();
            lock (transferGate) {
                foreach (var kv in transfers) if (kv.Value.Stream != null) { try { kv.Value.Stream.Dispose(); } catch { } }
                transfers.Clear();
            }
        }

        /// <summary>
        /// Values from the latest ScreenLayout, read only by PublishMonitors.
        /// </summary>
        private int layoutLeft, layoutTop, layoutWidth, layoutHeight;
        /// <summary>
        /// Becomes true with the first ScreenLayout and is not cleared afterwards.
        /// </summary>
        private bool haveLayout;
        private readonly Dictionary<int, Rectangle> layout = new Dictionary<int, Rectangle>();
        /// <summary>
        /// Stays -999 until the first SendConfig.
        /// </summary>
        internal int LastConfigMonitorForTest = -999;
    }
}
