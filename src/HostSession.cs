/*
 * Runs one viewer's session on this PC across three background threads. ReceiveLoop reads
 * decrypted messages and dispatches them to input injection, clipboard, settings and file
 * handlers. CaptureLoop watches the monitor layout and cursor and encodes screen frames. SendLoop
 * drains SendQueue into the SecureChannel. Every outgoing message goes through Send into a
 * Control, Normal or Bulk lane. Send drops messages once running is false. gate guards held input
 * and the capture region, while volatile fields carry settings from the receive thread to the
 * capture thread. Stop can be reached from each loop or from outside, but only its first call
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ClearRemote
{
    /// <summary>
    /// このPCにつながってきた相手1人分（ViewerSession の向こう側）。
    /// 送信・受信・画面取り込みの3つのスレッドで動く。ファイルのやりとりは HostSession.Files.cs。
    /// </summary>
    internal sealed partial class HostSession
    {
        // 平文1通の上限: Wire.MaxFrame から IV・MAC・最大のパディングを引いたもの
        private const int MaxMessage = Wire.MaxFrame - 16 - 32 - 16;
        private const string InputRefusedHint = "この PC では、マウス／キーボードでの操作が許可されていません（表示のみ）";

        private readonly HostListener listener;
        private readonly HostServices services;
        private readonly SecureChannel channel;
        private readonly TcpClient client;
        /// <summary>
        /// Screen frames use the Normal lane, file data the Bulk lane, and everything else the
        /// Control lane. CaptureLoop and SendFile read lane counts to pace themselves.
        /// </summary>
        private readonly SendQueue queue = new SendQueue();
        private readonly object gate = new object();
        /// <summary>
        /// Maps a key id (see ApplyInput) to {virtual key, scan code, extended flag} for each key
        /// the viewer pressed and has not released, so Stop can release them.
        /// </summary>
        private readonly Dictionary<int, ushort[]> heldKeys = new Dictionary<int, ushort[]>();
        private MouseButtonFlag heldButtons;
        private volatile bool running;
        /// <summary>
        /// 0 while running and 1 once Stop has begun. Interlocked.Exchange lets only one caller
        /// proceed.
        /// </summary>
        private int stopped;
        /// <summary>
        /// True from Start until Stop, under gate, so PointerComfort.LeaveControlled runs at most
        /// once, matching the single EnterControlled.
        /// </summary>
        private bool controlled;
        /// <summary>
        /// Added to by SendLoop and read through Interlocked.Read, so the 64-bit value is never
        /// read half-updated.
        /// </summary>
        private long bytesSent;
        /// <summary>
        /// Holds the raw byte from SetConfig, which may match no preset. QualityLabel and
        /// QualitySettings.For receive it as is.
        /// </summary>
        private volatile int preset = (int)QualityPreset.Auto;
        /// <summary>
        /// int.MinValue as a start value makes the first layout check fall back to the primary
        /// monitor, unless some monitor carries that index.
        /// </summary>
        private volatile int monitor = int.MinValue;
        /// <summary>
        /// Both start true, so the first capture pass sends the screen description and a keyframe.
        /// </summary>
        private volatile bool configChanged = true;
        private volatile bool keyframeWanted = true;
        /// <summary>
        /// Makes a refused input send only one hint until input is accepted again. Only the receive
        /// thread touches it.
        /// </summary>
        private bool inputHintSent;
        private string lastTextFromViewer;
        /// <summary>
        /// Current capture bounds in virtual-screen coordinates. The capture thread writes it and
        /// MoveInRegion reads it, both under gate.
        /// </summary>
        private Rectangle region;
        private System.Threading.Timer closeTimer;

        public string RemoteEndpoint { get; private set; }
        public DateTime StartedAtUtc { get; private set; }
        public int Fps { get; private set; }
        public long BytesSent { get { return Interlocked.Read(ref bytesSent); } }
        public bool PasswordProtected { get { return channel.PasswordVerified; } }

        /// <summary>
        /// Standard and any unknown preset value share the default label.
        /// </summary>
        public string QualityLabel
        {
            get
            {
                switch ((QualityPreset)preset)
                {
                    case QualityPreset.Auto: return "自動";
                    case QualityPreset.Lossless: return "無劣化";
                    case QualityPreset.LowBandwidth: return "低帯域";
                    default: return "標準";
                }
            }
        }

        internal HostSession(HostListener listener, HostServices services, SecureChannel channel, TcpClient client, string remoteEndpoint)
        {
            this.listener = listener;
            this.services = services;
            this.channel = channel;
            this.client = client;
            RemoteEndpoint = remoteEndpoint;
        }

        /// <summary>
        /// Must be called once. Clipboard handlers and the controlled state are set up before the
        /// threads start, so the first messages find them in place.
        /// </summary>
        internal void Start()
        {
            StartedAtUtc = DateTime.UtcNow;
            running = true;
            services.ClipboardTextCopied += OnLocalText;
            services.ClipboardImageCopied += OnLocalImage;
            StartFiles();
            lock (gate) { controlled = true; }
            PointerComfort.EnterControlled();
            new Thread(SendLoop) { IsBackground = true, Name = "host-send" }.Start();
            new Thread(ReceiveLoop) { IsBackground = true, Name = "host-recv" }.Start();
            new Thread(CaptureLoop) { IsBackground = true, Name = "host-capture" }.Start();
        }

        /// <summary>相手に理由を伝える（相手側では切断になる）。閉じるのは呼び出し側。</summary>
        public void Notice(string text)
        {
            // Built and queued on the Control lane, and dropped like any Send once running is
            // false.
            Send(Msg.Build(MsgType.Notice, w => Wire.WriteStr(w, text)), SendPriority.Control);
        }

        public void Stop()
        {
            if (Interlocked.Exchange(ref stopped, 1) != 0) { return; }
            // 相手に理由を残す。送信スレッドが送り出してから閉じる（詰まっていても0.5秒で閉じる）
            Notice("接続先で切断されました。");
            running = false;
            queue.Close();
            closeTimer = new System.Threading.Timer(delegate { CloseLink(); }, null, 500, Timeout.Infinite);
            services.ClipboardTextCopied -= OnLocalText;
            services.ClipboardImageCopied -= OnLocalImage;
            // A failure here is only logged, so the release of held input and the listener removal
            // still happen.
            try { StopFiles(); } catch (Exception ex) { Log.Write("ファイル転送の後片付けに失敗しました: " + ex.Message); }
            bool leave;
            // Release happens under gate after running was cleared. ApplyInput checks running
            // under the same lock, so no key or button can be pressed after this release.
            lock (gate)
            {
                // 相手が押したままのキーとボタンを離す
                try
                {
                    // k[2] is the stored extended flag, passed back with the original virtual key
                    // and scan code for the key-up.
                    foreach (ushort[] k in heldKeys.Values) { InputInjector.Key(k[0], k[1], k[2] != 0, false); }
                    foreach (MouseButtonFlag b in new[] { MouseButtonFlag.Left, MouseButtonFlag.Right, MouseButtonFlag.Middle, MouseButtonFlag.X1, MouseButtonFlag.X2 })
                    {
                        if ((heldButtons & b) != 0) { InputInjector.Button(b, false); }
                    }
                }
                catch (Exception ex) { Log.Write("押されたままの入力を戻せませんでした: " + ex.Message); }
                heldKeys.Clear();
                heldButtons = MouseButtonFlag.None;
                // Read and cleared together under gate, so only this call leaves the controlled
                // state.
                leave = controlled;
                controlled = false;
            }
            if (leave) { PointerComfort.LeaveControlled(); }
            listener.Remove(this);
            Log.Write("{0} との接続を終えました。", RemoteEndpoint);
        }

        private void Send(byte[] message, SendPriority priority)
        {
            if (!running) { return; }
            queue.Enqueue(message, priority);
        }

        private void Send(MsgType type, Action<BinaryWriter> body, SendPriority priority)
        {
            Send(Msg.Build(type, body), priority);
        }

        private void SendLoop()
        {
            try
            {
                while (true)
                {
                    // Take blocks until a message is available. Null ends the loop.
                    byte[] msg = queue.Take();
                    if (msg == null) { break; }
                    channel.Send(msg);
                    // Counts plaintext message bytes, not the encrypted frame with IV, MAC and
                    // padding.
                    Interlocked.Add(ref bytesSent, msg.Length);
                    // After Stop, sending continues only until the Control lane is empty. The
                    // Notice still goes out, but leftover frames and file chunks do not.
                    if (!running && queue.LaneCount(SendPriority.Control) == 0) { break; }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only while running. After Stop they are the expected result of
                // closing the link.
                if (running) { Log.Write("{0} への送信エラー: {1}", RemoteEndpoint, ex.Message); }
            }
            // Stop is a no-op if it already ran. The link is closed here without waiting for the
            // 500 ms timer.
            Stop();
            CloseLink();
        }

        private void CloseLink()
        {
            try { client.Close(); } catch { }
            try { channel.Dispose(); } catch { }
        }

        private void ReceiveLoop()
        {
            try
            {
                while (running)
                {
                    byte[] msg = channel.Receive();
                    // A null or empty message ends the session through Stop.
                    if (msg == null || msg.Length == 0) { break; }
                    Dispatch(msg);
                }
            }
            catch (Exception ex)
            {
                if (running) { Log.Write("{0} からの受信エラー: {1}", RemoteEndpoint, ex.Message); }
            }
            Stop();
        }

        private void Dispatch(byte[] msg)
        {
            MsgType type = Msg.TypeOf(msg);
            // Message types without a case are ignored.
            switch (type)
            {
                case MsgType.Ping:
                    using (BinaryReader r = Msg.BodyOf(msg))
                    {
                        long stamp = r.ReadInt64();
                        // The viewer's timestamp is echoed unchanged as a Pong.
                        Send(MsgType.Pong, w => w.Write(stamp), SendPriority.Control);
                    }
                    break;
                case MsgType.MouseMove:
                case MsgType.MouseButton:
                case MsgType.MouseWheel:
                case MsgType.Key:
                case MsgType.TaskManager:
                case MsgType.ShowDesktop:
                    // Pointer, key, Task Manager and Show Desktop requests are all dropped while
                    // input is not allowed. Only the first refused one after accepted input sends
                    // the hint.
                    if (!services.Settings.AllowInput)
                    {
                        if (!inputHintSent) { inputHintSent = true; Send(MsgType.Hint, w => Wire.WriteStr(w, InputRefusedHint), SendPriority.Control); }
                        break;
                    }
                    inputHintSent = false;
                    ApplyInput(type, msg);
                    break;
                case MsgType.UpdateNow:
                    Log.Write("{0} から更新の依頼がありました。", RemoteEndpoint);
                    // Copied to a local before the null check, so the callback cannot change
                    // between the check and the call.
                    Action update = services.RequestUpdate;
                    if (update != null) { update(); }
                    break;
                case MsgType.SetConfig:
                    using (BinaryReader r = Msg.BodyOf(msg))
                    {
                        // Layout: preset byte, then monitor index as int32. configChanged makes
                        // the capture thread recheck the layout on its next pass and resend the
                        // screen description.
                        preset = r.ReadByte();
                        monitor = r.ReadInt32();
                    }
                    configChanged = true;
                    break;
                case MsgType.RequestKeyframe:
                    keyframeWanted = true;
                    break;
                case MsgType.Clipboard:
                    using (BinaryReader r = Msg.BodyOf(msg))
                    {
                        string text = Wire.ReadStr(r);
                        if (!services.Settings.AllowClipboard || string.IsNullOrEmpty(text)) { break; }
                        // Remembered so that when this text comes back through the local clipboard
                        // event, OnLocalText does not send it back.
                        lastTextFromViewer = text;
                        Action<string> apply = services.ApplyClipboardText;
                        if (apply != null) { apply(text); }
                    }
                    break;
                case MsgType.ClipboardImage:
                    using (BinaryReader r = Msg.BodyOf(msg))
                    {
                        byte[] png = Wire.ReadBlob(r);
                        // Incoming images go through ClipboardImageGuard.CheckAndLog with false,
                        // and outgoing ones in OnLocalImage with true.
                        if (!services.Settings.AllowClipboard || !ClipboardImageGuard.CheckAndLog(png, false)) { break; }
                        Action<byte[]> apply = services.ApplyClipboardImage;
                        if (apply != null) { apply(png); }
                    }
                    break;
                case MsgType.FileList: HandleFileList(msg); break;
                case MsgType.FileGet: HandleFileGet(msg); break;
                case MsgType.FilePutBegin: HandleFilePutBegin(msg); break;
                case MsgType.FilePutChunk: HandleFilePutChunk(msg); break;
                case MsgType.FilePutEnd: HandleFilePutEnd(msg); break;
                case MsgType.FileCancel: HandleFileCancel(msg); break;
            }
        }

        /// <summary>
        /// Layouts: MouseMove x, y. MouseButton x, y, button byte, down byte. MouseWheel x, y,
        /// int32 delta, flag byte. Key virtual key and scan code as ushort, extended byte, down
        /// byte. All x and y values are int32 relative to the region.
        /// </summary>
        private void ApplyInput(MsgType type, byte[] msg)
        {
            using (BinaryReader r = Msg.BodyOf(msg))
            {
                switch (type)
                {
                    case MsgType.MouseMove:
                        MoveInRegion(r.ReadInt32(), r.ReadInt32());
                        break;
                    case MsgType.MouseButton:
                        {
                            // The pointer moves first, so a press or release lands at the given
                            // point.
                            MoveInRegion(r.ReadInt32(), r.ReadInt32());
                            MouseButtonFlag b = (MouseButtonFlag)r.ReadByte();
                            bool down = r.ReadByte() != 0;
                            // A None button still moves the pointer, but presses nothing.
                            if (b == MouseButtonFlag.None) { break; }
                            lock (gate)
                            {
                                if (!running) { break; }
                                InputInjector.Button(b, down);
                                heldButtons = down ? heldButtons | b : heldButtons & ~b;
                            }
                        }
                        break;
                    case MsgType.MouseWheel:
                        {
                            MoveInRegion(r.ReadInt32(), r.ReadInt32());
                            int delta = r.ReadInt32();
                            InputInjector.Wheel(delta, r.ReadByte() != 0);
                        }
                        break;
                    case MsgType.Key:
                        {
                            ushort vk = r.ReadUInt16(), scan = r.ReadUInt16();
                            bool extended = r.ReadByte() != 0, down = r.ReadByte() != 0;
                            // Keys sent only by scan code get 0x10000 added, so they cannot
                            // collide with virtual-key ids: scan 0x1E gives 0x1001E, while virtual
                            // key 0x41 stays 0x41.
                            int id = vk != 0 ? vk : 0x10000 | scan;
                            lock (gate)
                            {
                                // 止めたあと（押したキーを離したあと）に押さない
                                if (!running) { break; }
                                InputInjector.Key(vk, scan, extended, down);
                                // A repeated key-down overwrites the same entry, and a key-up
                                // removes it, so each key is released at most once by Stop.
                                if (down) { heldKeys[id] = new ushort[] { vk, scan, (ushort)(extended ? 1 : 0) }; }
                                else { heldKeys.Remove(id); }
                            }
                        }
                        break;
                    case MsgType.TaskManager:
                        InputInjector.TaskManager();
                        break;
                    case MsgType.ShowDesktop:
                        InputInjector.ShowDesktop();
                        break;
                }
            }
        }

        // 相手の座標は映している範囲の左上から。仮想画面の座標に直し、範囲の中に収める
        private void MoveInRegion(int x, int y)
        {
            Rectangle b;
            lock (gate) { b = region; }
            // Before the capture thread sets the first region, the width and height are 0 and the
            // move is dropped.
            if (b.Width <= 0 || b.Height <= 0) { return; }
            // With Left 1920, Top 0 and a 1280×1024 region, viewer point (1500, -5) clamps to
            // (1279, 0) and moves to (3199, 0).
            InputInjector.MoveTo(b.Left + Math.Max(0, Math.Min(b.Width - 1, x)), b.Top + Math.Max(0, Math.Min(b.Height - 1, y)));
        }

        private void OnLocalText(string text)
        {
            try
            {
                // Called from a services event on another thread. Errors are logged so they never
                // escape into the event source.
                if (!running || !services.Settings.AllowClipboard || string.IsNullOrEmpty(text)) { return; }
                // 相手から届いたばかりの文字をそのまま送り返さない
                if (text == lastTextFromViewer) { return; }
                Send(MsgType.Clipboard, w => Wire.WriteStr(w, text), SendPriority.Control);
            }
            catch (Exception ex) { Log.Write("クリップボードを送れませんでした: " + ex.Message); }
        }

        private void OnLocalImage(byte[] png)
        {
            try
            {
                if (!running || !services.Settings.AllowClipboard || !ClipboardImageGuard.CheckAndLog(png, true)) { return; }
                Send(MsgType.ClipboardImage, w => Wire.WriteBlob(w, png), SendPriority.Control);
            }
            catch (Exception ex) { Log.Write("クリップボードの画像を送れませんでした: " + ex.Message); }
        }

        /* ---------------- 画面 ---------------- */

        private void CaptureLoop()
        {
            ScreenCapturer capturer = null;
            try
            {
                capturer = new ScreenCapturer();
                FrameEncoder encoder = new FrameEncoder();
                Stopwatch clock = Stopwatch.StartNew();
                // -100000 ms makes the first frame due immediately. windowStart 0 starts the first
                // FPS window at loop start.
                long lastFrame = -100000, lastInfoCheck = 0, windowStart = 0;
                int frameId = 0, framesInWindow = 0;
                string infoSent = null;
                Point? lastCursor = null;
                CursorShape lastShape = CursorShape.Arrow;
                bool cursorSent = false;
                while (running)
                {
                    long now = clock.ElapsedMilliseconds;
                    // 画面構成・許可の変化は1秒ごとに見る。SetConfig のあとはすぐ
                    if (configChanged || now - lastInfoCheck >= 1000)
                    {
                        lastInfoCheck = now;
                        bool forced = configChanged;
                        configChanged = false;
                        List<MonitorInfo> monitors = ScreenCapturer.Monitors();
                        // The volatile monitor is read once, so this whole check uses one
                        // consistent value.
                        int m = monitor;
                        // If the chosen index no longer exists, including the int.MinValue start
                        // value, the primary monitor's index is used, or 0 when none is primary.
                        // It is stored back so later checks agree.
                        if (!monitors.Exists(x => x.Index == m))
                        {
                            m = 0;
                            foreach (MonitorInfo x in monitors) { if (x.Primary) { m = x.Index; } }
                            monitor = m;
                        }
                        Rectangle bounds = ScreenCapturer.BoundsForIndex(m);
                        string info = DescribeScreen(monitors, m, bounds);
                        // The full resend happens only when the description text changed or a
                        // SetConfig forced it. After a resend the next frame is a keyframe and the
                        // cursor is sent again.
                        if (forced || info != infoSent)
                        {
                            infoSent = info;
                            capturer.SetBounds(bounds);
                            lock (gate) { region = bounds; }
                            SendScreenInfo(monitors, m, bounds);
                            keyframeWanted = true;
                            cursorSent = false;
                        }
                    }

                    // カーソル
                    Point? cursor = capturer.CursorInRegion();
                    // When CursorInRegion gives no point, the last shape is kept, so leaving the
                    // region alone does not count as a shape change.
                    CursorShape shape = cursor.HasValue ? capturer.CursorShapeNow() : lastShape;
                    // The cursor is sent only on a change of position, visibility or shape, or
                    // after a layout resend.
                    if (!cursorSent || cursor != lastCursor || shape != lastShape)
                    {
                        cursorSent = true;
                        lastCursor = cursor;
                        lastShape = shape;
                        Point p = cursor ?? Point.Empty;
                        // With no point, 0,0 is sent with visibility byte 0.
                        Send(MsgType.Cursor, w => { w.Write(p.X); w.Write(p.Y); w.Write(cursor.HasValue ? (byte)1 : (byte)0); w.Write((byte)shape); }, SendPriority.Control);
                    }

                    // 画面（送りきれていないうちは取り込まない）
                    QualitySettings q = QualitySettings.For((QualityPreset)preset);
                    // A frame is taken when at least 1000/MaxFps ms have passed (30 fps gives 33
                    // ms) and fewer than 2 frame messages wait in the Normal lane. With the 15 ms
                    // sleep, frames are spaced in roughly 15 ms steps.
                    if (now - lastFrame >= 1000 / q.MaxFps && queue.LaneCount(SendPriority.Normal) < 2)
                    {
                        lastFrame = now;
                        if (!capturer.Capture())
                        {
                            // A failed capture resets the capturer and requests a keyframe for the
                            // next successful one.
                            capturer.Reset();
                            keyframeWanted = true;
                        }
                        else
                        {
                            encoder.Configure(capturer.Width, capturer.Height);
                            bool key = keyframeWanted;
                            keyframeWanted = false;
                            // frameId advances on every encode attempt, even when Encode returns
                            // null.
                            byte[] frame = encoder.Encode(capturer.Bits, capturer.Stride, frameId++, key, q);
                            // A null result sends nothing and does not count toward Fps.
                            if (frame != null)
                            {
                                foreach (byte[] part in SplitFrame(frame)) { Send(part, SendPriority.Normal); }
                                framesInWindow++;
                            }
                        }
                    }
                    if (now - windowStart >= 1000)
                    {
                        // Frames are counted over windows of at least one second: 27 frames in
                        // 1012 ms gives 27000/1012 = 26.
                        Fps = (int)(framesInWindow * 1000 / (now - windowStart));
                        framesInWindow = 0;
                        windowStart = now;
                    }
                    Thread.Sleep(15);
                }
            }
            catch (Exception ex)
            {
                if (running) { Log.Write("{0} への画面送信を続けられません: {1}", RemoteEndpoint, ex.Message); }
                Stop();
            }
            finally
            {
                if (capturer != null) { capturer.Dispose(); }
            }
        }

        /// <summary>
        /// The text is only compared for changes. Including the permission flags means toggling a
        /// setting resends ScreenInfo with the new flags within about a second.
        /// </summary>
        private string DescribeScreen(List<MonitorInfo> monitors, int current, Rectangle bounds)
        {
            StringBuilder sb = new StringBuilder();
            foreach (MonitorInfo m in monitors) { sb.Append(m.Index).Append(m.Bounds).Append(m.Primary).Append(';'); }
            AppSettings s = services.Settings;
            sb.Append(current).Append(bounds).Append(s.AllowInput).Append(s.AllowClipboard).Append(s.AllowFileTransfer);
            return sb.ToString();
        }

        private void SendScreenInfo(List<MonitorInfo> monitors, int current, Rectangle bounds)
        {
            AppSettings s = services.Settings;
            // ScreenInfo lists every monitor entry, including any with a negative index, then the
            // current index, region size, the three permission flags and the machine name.
            Send(MsgType.ScreenInfo, w =>
            {
                w.Write(monitors.Count);
                foreach (MonitorInfo m in monitors)
                {
                    Wire.WriteStr(w, m.Name);
                    w.Write(m.Index);
                    w.Write(m.Bounds.Width);
                    w.Write(m.Bounds.Height);
                }
                w.Write(current);
                w.Write(bounds.Width);
                w.Write(bounds.Height);
                w.Write(s.AllowInput ? (byte)1 : (byte)0);
                w.Write(s.AllowClipboard ? (byte)1 : (byte)0);
                w.Write(s.AllowFileTransfer ? (byte)1 : (byte)0);
                Wire.WriteStr(w, Environment.MachineName);
            }, SendPriority.Control);
            // 全体の範囲は BoundsForIndex(-1) と同じ。各モニタは仮想画面の座標のまま
            Rectangle all = SystemInformation.VirtualScreen;
            // ScreenLayout carries only entries with index 0 or above, with their virtual-screen
            // bounds.
            List<MonitorInfo> real = monitors.FindAll(m => m.Index >= 0);
            Send(MsgType.ScreenLayout, w =>
            {
                w.Write(all.Left); w.Write(all.Top); w.Write(all.Width); w.Write(all.Height);
                w.Write(real.Count);
                foreach (MonitorInfo m in real)
                {
                    w.Write(m.Index);
                    w.Write(m.Bounds.Left); w.Write(m.Bounds.Top); w.Write(m.Bounds.Width); w.Write(m.Bounds.Height);
                }
            }, SendPriority.Control);
        }

        /// <summary>
        /// 1通が相手の受け取れる大きさを超えるときは、同じ見出し（番号・キーフレーム・幅・高さ）で
        /// タイルを何通かに分ける。
        /// </summary>
        internal static List<byte[]> SplitFrame(byte[] frame)
        {
            List<byte[]> parts = new List<byte[]>();
            // A frame within the limit is returned as the only part, as the same array.
            if (frame.Length <= MaxMessage) { parts.Add(frame); return parts; }
            const int Head = 1 + 4 + 1 + 4 + 4;   // 型・番号・キーフレーム・幅・高さ（この後に枚数）
            int count = BitConverter.ToInt32(frame, Head);
            int pos = Head + 4, start = pos, tiles = 0;
            // The extra pass with i == count flushes the last open run of tiles.
            for (int i = 0; i <= count; i++)
            {
                // Tile size is its 9-byte head (2 + 2 + 1 + 4) plus the data length stored in that
                // head.
                int len = i < count ? 2 + 2 + 1 + 4 + BitConverter.ToInt32(frame, pos + 5) : 0;
                // A run is cut before the tile that would push the part, with its 18-byte header,
                // past MaxMessage. Because tiles must be above 0, every part has at least one
                // tile, even one that alone exceeds the limit.
                if (i == count || (tiles > 0 && pos + len - start + Head + 4 > MaxMessage))
                {
                    byte[] part = new byte[Head + 4 + pos - start];
                    Buffer.BlockCopy(frame, 0, part, 0, Head);
                    // The count is written with the same machine byte order that
                    // BitConverter.ToInt32 used to read it.
                    BitConverter.GetBytes(tiles).CopyTo(part, Head);
                    Buffer.BlockCopy(frame, start, part, Head + 4, pos - start);
                    parts.Add(part);
                    start = pos;
                    tiles = 0;
                }
                pos += len;
                tiles++;
            }
            return parts;
        }
    }
}
