/*
 * Runs the viewer window of a remote-control session. It paints from the session's Decoder into a
 * RemoteView, and into extra MonitorWindow views while split is on, and it turns local mouse,
 * keyboard-hook, clipboard and file drag-and-drop input into ViewerSession calls. Session events
 * come in through the handlers wired in AttachSession and reach the controls through BeginInvoke.
 * A 500 ms stats timer drives much of the periodic work: the free-plan connection and split-window
 * limits, hint expiry, the status line and polling of the local clipboard. keysDown and
 * heldButtons record what the remote currently holds, so it can be released on focus loss, capture
 * loss, split off, reconnect or close. A reconnect swaps in a new ViewerSession built on a
 * background thread; the hook is removed meanwhile and installed again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ClearRemote
{
    /// <summary>
    /// 操作ウィンドウ。接続先の画面を映し、マウス・キー入力・クリップボード・ファイルを相手へ送る。
    ///
    /// ・キー透過 ON の間は ESC・Alt+Tab・Win キーも含めてフックで受け、リモートへ送る。
    ///   Ctrl+Alt+Shift+Q/F/K/R だけは手元で処理する。
    /// ・前面でない時は新たな入力を送らない。フォーカスを失ったら押しっぱなしのキーを全部解放する。
    /// ・全画面表示の間はメニューの帯が隠れ、画面の上端にマウスを当てると出てくる。
    /// </summary>
    internal sealed class ViewerForm : Form
    {
        /// <summary>
        /// Replaced by AttachSession when a reconnect succeeds, so every later call goes to the new
        /// session and not the disposed one.
        /// </summary>
        private ViewerSession session;
        private readonly AppSettings settings;
        private readonly ViewerTarget target;
        private readonly KeyboardHook hook = new KeyboardHook();
        /// <summary>
        /// Filled by OnHookKey and by the latched hold buttons; ReleaseHeldKeys sends a key-up for
        /// each entry and empties the set.
        /// </summary>
        private readonly HashSet<ushort> keysDown = new HashSet<ushort>();   // いまリモート側で押されているキー

        private RemoteView view;
        private ToolStrip toolbar;
        private ToolStrip keysStripTop;      // F1〜F12 など（キー列の上段）
        private ToolStrip keysStripBottom;   // Alt+Tab・Ctrl など（キー列の下段）
        private TableLayoutPanel keysGrid;   // キー列。上段と下段と移動キーをきちんと並べるための表
        /// <summary>
        /// Remembers whether the user wants the key rows, because full screen hides keysGrid and
        /// leaving full screen shows it again only from this flag.
        /// </summary>
        private bool keysRowOn;
        private StatusStrip status;
        private ToolStripStatusLabel statsLabel;
        private ToolStripStatusLabel hintLabel;
        private ToolStripStatusLabel helpLabel;
        private ToolStripComboBox monitorBox;
        private ToolStripComboBox qualityBox;
        private ToolStripButton captureButton;
        private ToolStripButton fitButton;
        private ToolStripButton fullScreenButton;
        private ToolStripButton clipboardButton;
        private ToolStripButton splitButton;
        private System.Windows.Forms.Timer statsTimer;
        private System.Windows.Forms.Timer revealTimer;
        /// <summary>
        /// True between the two halves of ToggleFullScreen; RememberPlacement, OnClientSizeChanged
        /// and UpdateToolbarReveal all branch on it.
        /// </summary>
        private bool fullScreen;
        private Rectangle windowedBounds;      // 元の大きさと位置（全画面を抜ける時に戻す）
        private FormWindowState windowedState;
        private Label fullScreenHint;          // 全画面に入った時の案内
        private System.Windows.Forms.Timer fullScreenHintTimer;

        private bool captureKeys = true;
        /// <summary>
        /// Set around changes made by code to monitorBox, qualityBox and splitButton, so their
        /// change handlers return without sending a config or switching split.
        /// </summary>
        private bool suppressConfigEvents;
        private bool syncClipboard = true;
        private string lastClipboardSent = "";
        /// <summary>
        /// Id of the last clipboard image sent or received. UpdateStats sends an image only when
        /// its id differs, so an image that came from the remote is not sent straight back.
        /// </summary>
        private string lastClipboardImageId = "";
        /// <summary>
        /// Also read right after this window writes the clipboard, so the next UpdateStats sees no
        /// change and does not send the same data back.
        /// </summary>
        private uint lastClipboardSeq;      // 自端末のクリップボードの世代番号（変わったら読みにいく）
        private int clipReadTriesLeft;      // 変化を検出してから読み直す残り回数（他のソフトが掴んでいる間）
        private bool closing;               // FormClosing 中は True
        private int pendingInvalidate;      // 1 の間は再描画を依頼済み。描画要求を積み重ねない
        /// <summary>
        /// Environment.TickCount of the last forwarded mouse move, used by the throttle in
        /// OnViewMouseMove.
        /// </summary>
        private int lastMouseSendTick;
        private const int ClipReadTries = 6;       // 統計タイマー 6 回分（約3秒）

        // ---- ファイル転送（貼り付け・ドラッグ＆ドロップ） ----

        private const int WM_RENDERFORMAT = 0x0305;
        /// <summary>
        /// Delayed-rendering clipboard messages. The system sends them to the clipboard owner when
        /// a promised format is needed, or when all promised formats must be rendered before the
        /// owner goes away.
        /// </summary>
        private const int WM_RENDERALLFORMATS = 0x0306;
        private const int CF_HDROP = 15;

        /// <summary>
        /// 相手が CF_HDROP をクリップボードへ載せたと告げてきた時、その内容を持つ。
        /// 貼り付け先 (Explorer など) から WM_RENDERFORMAT が届いた時に初めてファイルを受信する。
        /// </summary>
        private ClipboardFileOffer remoteFiles;
        /// <summary>ドラッグ＆ドロップで送る時の、相手側の既定の置き場所。</summary>
        private const string DefaultDropFolder = @"C:\Users\Public\Downloads";

        /// <summary>ドラッグ＆ドロップで送る分。1個ずつ送り、順番に終わるのを待つ。</summary>
        private readonly Queue<KeyValuePair<string, string>> dropQueue = new Queue<KeyValuePair<string, string>>();
        /// <summary>
        /// The drag-and-drop upload in flight, or null when idle. PumpDropQueue starts the next
        /// file only while it is null.
        /// </summary>
        private TransferState dropActive;
        /// <summary>
        /// Counts for the current batch. dropTotal grows with each drop while the queue runs, and
        /// dropDone with each upload that finishes without an error; both go back to zero once the
        /// summary hint is shown.
        /// </summary>
        private int dropTotal;
        private int dropDone;
        private string dropFolder = DefaultDropFolder;
        /// <summary>
        /// The one FileTransferForm, reused while it is not disposed. BeginReconnect closes it
        /// because it was built on the old session.
        /// </summary>
        private FileTransferForm transferWindow;
        /// <summary>受信の最中にもう一度求められても、二重には受け取らない。</summary>
        private bool delivering;
        /// <summary><c>%TEMP%\ClearRemote\貼り付け\yyyyMMdd-HHmmss-連番\</c>。時刻だけだと同時に貼り付けた時が衝突する。</summary>
        private int pasteSerial;

        private bool warnedAboutLimit;      // 「まもなく時間制限に達します」の予告を出したか
        /// <summary>
        /// UpdateStats compares this with Environment.TickCount by subtraction; 0 means no hint is
        /// waiting to be hidden.
        /// </summary>
        private int hintExpiresTick;        // 警告を消す時刻。一度出たまま消えないのは困る

        // 再接続。接続先の更新や無料版の時間制限の後は、接続を組み直して続ける。
        // 再接続の間は hook を止める。
        private bool awaitingUpdateRestart; // 接続先に更新を頼み、再起動による切断を待っている：他の理由で切れた時と見分ける
        /// <summary>
        /// True from BeginReconnect until FinishReconnect. Meanwhile UpdateStats and both limit
        /// checks do nothing, and a second BeginReconnect returns at once.
        /// </summary>
        private bool reconnecting;
        private int monitorAfterReconnect;  // 再接続後に戻すモニタ
        private bool hookInstalled;
        private bool hadHook;               // 再接続後に hook も戻す
        private Label reconnectLabel;       // 再接続中の表示

        /// <summary>
        /// OnHookKey が決めた「送る」を届ける処理を差し替える。設定されていれば <see cref="ViewerSession.SendKey"/> の代わりに呼ぶ。
        /// 実機の入力捕捉（WH_KEYBOARD_LL）はテストからは押せないため、
        /// 判定（何を送って何を送らないか）だけを差し替えて検証できるようにする。
        /// </summary>
        internal System.Action<ushort, ushort, bool, bool> SentKeyForTest;

        /// <summary>
        /// 「前面にいる」の判定を差し替える（テスト用）。
        /// </summary>
        internal System.Func<bool> IsForegroundForTest;

        /// <summary>
        /// いま押している入力先のボタン（左・右・中央・横）。<see cref="OnViewMouseDown"/> で立て、
        /// 上がった時に下ろす。押したままビューの外へ出ても、離すまでドラッグとして送り続ける。
        /// </summary>
        private MouseButtonFlag heldButtons;
        /// <summary>
        /// Remote coordinates of the last press or drag move sent. ReleaseHeldMouseButtons sends
        /// its button-ups at this point.
        /// </summary>
        private int heldRx;
        private int heldRy;
        // ---- 設定の保存・モニタ別ウィンドウ ----

        private bool settingsNeedSaving;          // まとめて一度だけ書く
        /// <summary>
        /// Reset to Arrow when a session is detached. Each new MonitorWindow starts with this shape
        /// so it matches the main view.
        /// </summary>
        private CursorShape lastShapeSeen;        // 最後に受け取ったカーソルの形。変わった時だけ反映する

        /// <summary>
        /// Windows for the visible monitors after the first; the main view shows the first one. The
        /// list is changed and read on the UI thread, and windows leave it through
        /// OnSplitWindowClosed or all at once through CloseSplitWindows.
        /// </summary>
        private readonly List<MonitorWindow> splitWindows = new List<MonitorWindow>();
        private ToolStripButton[] keyHoldButtons = new ToolStripButton[0]; // 押しっぱなし用のボタン。キーを解放する時にチェックも外す

        // ---- モニタ別ウィンドウの試用 ----

        /// <summary>
        /// 無料版で、この接続のモニタ別ウィンドウの試用を使い切ったか。つなぎ直すと戻る。
        /// </summary>
        private bool splitTrialUsedUp;
        /// <summary>
        /// 試用の終わりが近いことを予告したか。
        /// </summary>
        private bool warnedAboutSplit;
        /// <summary>
        /// Trial clock for split windows. splitUsed adds up finished on-periods, and
        /// splitOnSinceUtc marks the start of the current one while splitClockRunning is true;
        /// SplitElapsed combines the two.
        /// </summary>
        private DateTime splitOnSinceUtc;
        private bool splitClockRunning;
        private TimeSpan splitUsed;

        /// <summary>
        /// 閉じる時に一緒に切る相手（こちらへ折り返し接続してきている相手）を探す処理。
        /// </summary>
        internal Func<string> FindMirrorPeer { get; set; }

        /// <summary>
        /// <see cref="FindMirrorPeer"/> が見つけた相手からの着信を切る処理。
        /// </summary>
        internal Action<string> DisconnectIncomingFrom { get; set; }

        /// <summary>
        /// Start of the current connection for the free-plan connection limit. BeginReconnect
        /// resets it, so each new connection gets a fresh allowance.
        /// </summary>
        private DateTime sessionStartUtc = DateTime.UtcNow;

        /// <summary>
        /// Win32 calls. The clipboard sequence number tells UpdateStats when the local clipboard
        /// changed, GetMessageExtraInfo helps recognise injected mouse input, and the open, empty
        /// and set calls place the delayed CF_HDROP promise.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")]
        private static extern IntPtr GetMessageExtraInfo();
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool OpenClipboard(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();
        [DllImport("user32.dll")]
        private static extern bool EmptyClipboard();
        [DllImport("user32.dll")]
        private static extern IntPtr SetClipboardData(uint fmt, IntPtr data);

        /// <summary>
        /// Builds the window before it is shown. The default 1280x780 client size is replaced by
        /// RestoreRememberedPlacement when a usable placement is stored for this host. The hook
        /// callback is assigned here, but the hook is only installed in OnShown.
        /// MouseEchoHook.AddUser is paired with RemoveUser in OnFormClosing.
        /// </summary>
        public ViewerForm(ViewerSession session, AppSettings settings, ViewerTarget target)
        {
            this.session = session;
            this.settings = settings;
            this.target = target;
            Font = UiScale.Px(Font);
            MouseEchoHook.AddUser();
            Text = "リモート: " + target.Host;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1280, 780);
            RestoreRememberedPlacement();
            KeyPreview = true;
            // With no accept or cancel button, Enter and Esc never click anything or close the
            // form on their own.
            CancelButton = null;
            AcceptButton = null;
            DoubleBuffered = true;
            BuildUi();
            // AttachSession runs after BuildUi because it hands the session's Decoder to the view
            // and may refresh the monitor list.
            AttachSession(session);
            hook.KeyPressed = OnHookKey;
        }

        private void BuildUi()
        {
            toolbar = new ToolStrip();
            toolbar.Font = UiScale.Px(toolbar.Font);
            toolbar.GripStyle = ToolStripGripStyle.Hidden;
            toolbar.RenderMode = ToolStripRenderMode.System;

            fitButton = new ToolStripButton("ウィンドウに合わせる");
            fitButton.CheckOnClick = true;
            fitButton.Checked = true;
            fitButton.ToolTipText = "オフにすると原寸 (1:1) 表示";
            // The same fit mode is given to every open monitor window, so all views scale alike.
            fitButton.CheckedChanged += (s, e) =>
            {
                view.FitToWindow = fitButton.Checked;
                view.Invalidate();
                foreach (MonitorWindow w in splitWindows)
                {
                    if (!w.IsDisposed)
                    {
                        w.View.FitToWindow = fitButton.Checked;
                        w.View.Invalidate();
                    }
                }
            };

            fullScreenButton = new ToolStripButton("全画面表示");
            fullScreenButton.ToolTipText = "このウィンドウを画面いっぱいに広げます (Ctrl+Alt+Shift+F)";
            fullScreenButton.Click += (s, e) => ToggleFullScreen();

            splitButton = new ToolStripButton("モニタ別ウィンドウ");
            splitButton.CheckOnClick = true;
            splitButton.Enabled = false;
            splitButton.ToolTipText = "接続先が複数モニタのとき、モニタごとに手元の別ウィンドウへ分けて表示します。\n接続は1本のままなので、モニタをまたぐドラッグもそのまま通ります。";
            // Refuses to turn split on once a free plan has used up the trial for this connection.
            // The check is undone under suppressConfigEvents so this handler is not entered again,
            // and the upgrade offer is shown instead. Otherwise split is applied and the choice is
            // saved, so RefreshSplitAvailability can turn it back on for the next connection.
            splitButton.CheckedChanged += (s, e) =>
            {
                if (suppressConfigEvents) return;
                if (splitButton.Checked && !Licensing.IsPro && splitTrialUsedUp)
                {
                    suppressConfigEvents = true;
                    splitButton.Checked = false;
                    suppressConfigEvents = false;
                    ProNotice.OfferAfterTrial(this);
                    return;
                }
                ApplySplit(splitButton.Checked);
                settings.SplitMonitors = splitButton.Checked;
                settingsNeedSaving = true;
                SaveSettingsIfNeeded();
            };

            captureButton = new ToolStripButton("キー透過 ON");
            captureButton.ToolTipText = "ON の間は ESC・Alt+Tab・Win キーもすべてリモートへ送ります (Ctrl+Alt+Shift+K で切替)";
            // The button flips the same flag that the Ctrl+Alt+Shift+K chord turns off.
            captureButton.Click += (s, e) => SetCapture(!captureKeys);

            monitorBox = new ToolStripComboBox();
            monitorBox.Font = UiScale.Px(monitorBox.Font);
            monitorBox.DropDownStyle = ComboBoxStyle.DropDownList;
            monitorBox.Width = 170;
            monitorBox.SelectedIndexChanged += OnMonitorChanged;

            qualityBox = new ToolStripComboBox();
            qualityBox.Font = UiScale.Px(qualityBox.Font);
            qualityBox.DropDownStyle = ComboBoxStyle.DropDownList;
            qualityBox.Width = 110;
            // Items are in QualityPreset order, because the selected index is cast to
            // QualityPreset and the saved preset is cast back to an index.
            qualityBox.Items.AddRange(new object[] { "自動", "無劣化", "標準", "低帯域" });
            qualityBox.SelectedIndex = (int)settings.Preset;
            qualityBox.SelectedIndexChanged += OnQualityChanged;

            clipboardButton = new ToolStripButton("クリップボード同期");
            clipboardButton.CheckOnClick = true;
            clipboardButton.Checked = true;
            // This flag gates clipboard sync in both directions. RefreshScreenInfo disables the
            // button when the remote does not allow the clipboard.
            clipboardButton.CheckedChanged += (s, e) => syncClipboard = clipboardButton.Checked;

            var transferButton = new ToolStripButton("ファイル転送");
            transferButton.Click += (s, e) => OpenTransferWindow();

            var taskManagerButton = new ToolStripButton("タスクマネージャ");
            taskManagerButton.ToolTipText = "Ctrl+Shift+Esc を送信 (Ctrl+Alt+Del は OS の保護により送れません)";
            taskManagerButton.Click += (s, e) => session.SendTaskManager();

            var updateButton = new ToolStripButton("接続先を更新");
            updateButton.ToolTipText = "接続先が新しい版を持っていれば入れ替えて再起動します。いったん切断されますが自動で再接続します。";
            // Asks first, because the update drops the connection until the remote comes back.
            updateButton.Click += (s, e) =>
            {
                if (MessageBox.Show(this,
                        "接続先のClearRemoteを更新します。\n\n更新のあいだ一時的に切断されますが、自動で再接続します。\n続行しますか？",
                        "接続先を更新", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;
                RequestRemoteUpdate();
            };

            var redrawButton = new ToolStripButton("再描画");
            redrawButton.ToolTipText = "Ctrl+Alt+Shift+R";
            // A keyframe request makes the remote resend a full picture.
            redrawButton.Click += (s, e) => session.RequestKeyframe();

            var disconnectButton = new ToolStripButton("切断");
            disconnectButton.ToolTipText = "Ctrl+Alt+Shift+Q";
            // Closing the form ends the session, in OnFormClosing.
            disconnectButton.Click += (s, e) => Close();

            var keysRowButton = new ToolStripButton("キー列");
            keysRowButton.ToolTipText = "F1〜F12 などを画面から送るキー列（小さいキーボードの人向け）";
            keysRowButton.Click += (s, e) => ToggleKeysRow();

            toolbar.Items.AddRange(new ToolStripItem[]
            {
                fitButton, fullScreenButton, new ToolStripSeparator(),
                new ToolStripLabel("モニタ:"), monitorBox, splitButton,
                new ToolStripLabel("画質:"), qualityBox, new ToolStripSeparator(),
                captureButton, clipboardButton, keysRowButton, new ToolStripSeparator(),
                transferButton, taskManagerButton, updateButton, redrawButton, new ToolStripSeparator(),
                disconnectButton
            });

            BuildKeysStrip();

            status = new StatusStrip();
            status.Font = UiScale.Px(status.Font);
            status.Dock = DockStyle.Top;
            status.SizingGrip = false;

            // Hidden until OnHint shows a warning; UpdateStats hides it again once hintExpiresTick
            // has passed.
            hintLabel = new ToolStripStatusLabel("");
            hintLabel.Spring = false;
            hintLabel.TextAlign = ContentAlignment.MiddleLeft;
            // Two pixels larger than the status font, scaled for DPI: at a scale of 1.5 it is 3 px
            // larger.
            hintLabel.Font = new Font(status.Font.FontFamily, status.Font.Size + 2f * UiScale.DpiScale, FontStyle.Bold, GraphicsUnit.Pixel);
            hintLabel.Visible = false;

            statsLabel = new ToolStripStatusLabel("接続中...");
            // Spring lets the statistics take all the width the hint and help labels leave.
            statsLabel.Spring = true;
            statsLabel.TextAlign = ContentAlignment.MiddleLeft;

            helpLabel = new ToolStripStatusLabel(ViewerChord.Help);
            helpLabel.Spring = false;
            helpLabel.TextAlign = ContentAlignment.MiddleRight;
            helpLabel.ForeColor = Color.DimGray;

            status.Items.Add(hintLabel);
            status.Items.Add(statsLabel);
            status.Items.Add(helpLabel);

            view = new RemoteView();
            view.Dock = DockStyle.Fill;
            view.MouseMove += OnViewMouseMove;
            view.MouseDown += OnViewMouseDown;
            view.MouseUp += OnViewMouseUp;
            view.MouseWheel += OnViewMouseWheel;
            // The view takes keyboard focus on hover only while this window is in front, so
            // hovering from behind another application does not pull focus.
            view.MouseEnter += (s, e) =>
            {
                if (IsForegroundWindow()) view.Focus();
            };

            // The form and the view both accept drops and share the same handlers, so files can be
            // dropped anywhere in the window.
            AllowDrop = true;
            DragEnter += OnPictureDragEnter;
            DragDrop += OnPictureDragDrop;
            view.AllowDrop = true;
            view.DragEnter += OnPictureDragEnter;
            view.DragDrop += OnPictureDragDrop;

            // Added view first and toolbar last; RestoreBandOrder later puts the two bands at the
            // end of the collection so they dock above the view.
            Controls.Add(view);
            Controls.Add(status);
            Controls.Add(keysGrid);
            Controls.Add(toolbar);

            // Every 500 ms UpdateStats runs the limits, hint expiry, the status line and clipboard
            // polling; ClipReadTries counts these ticks.
            statsTimer = new System.Windows.Forms.Timer();
            statsTimer.Interval = 500;
            statsTimer.Tick += (s, e) => UpdateStats();

            // Polls the pointer every 150 ms while in full screen, so the bands can appear even
            // when no mouse event reaches the view.
            revealTimer = new System.Windows.Forms.Timer();
            revealTimer.Interval = 150;
            revealTimer.Tick += (s, e) => UpdateToolbarReveal();
        }

        private void FitWindowToScreen()
        {
            // WindowFit.Fit is given the current bounds and the working area of the screen holding
            // the window; Bounds is assigned only when the result differs, so no needless resize
            // happens.
            Rectangle fitted = WindowFit.Fit(Bounds, Screen.FromControl(this).WorkingArea);
            if (fitted != Bounds) Bounds = fitted;
        }

        /// <summary>
        /// Work that needs a shown window with a handle: fitting to the screen, starting the
        /// timers, installing the hook and focusing the view. The first capture config goes out
        /// here, and a key-up for each modifier is sent so the remote starts with none held.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            FitWindowToScreen();
            statsTimer.Start();
            hook.Install();
            // Tracked so BeginReconnect knows whether to install the hook again afterwards.
            hookInstalled = true;
            view.Focus();
            SendInitialCaptureConfig();
            ReleaseAllModifiers();
        }

        /// <summary>
        /// The order matters. closing is set first, so monitor windows closed here are not marked
        /// hidden and queued session callbacks return early. The placement is recorded while
        /// fullScreen and the bounds are still valid. The hook is removed before held keys are
        /// released, and those key-ups go out before the session is closed and disposed.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            closing = true;
            MouseEchoHook.RemoveUser();
            // When both callbacks are set, the incoming connection that the lookup returns is
            // dropped as well; exceptions from either are ignored so closing goes on.
            if (FindMirrorPeer != null && DisconnectIncomingFrom != null)
            {
                string peer = null;
                try { peer = FindMirrorPeer(); } catch { }
                if (!string.IsNullOrEmpty(peer))
                {
                    try { DisconnectIncomingFrom(peer); } catch { }
                }
            }
            CloseSplitWindows();
            RememberPlacement();
            SaveSettingsIfNeeded();
            hook.Uninstall();
            hookInstalled = false;
            statsTimer.Stop();
            revealTimer.Stop();
            ReleaseHeldKeys();
            try { if (session != null) session.Close("ユーザー操作により切断しました"); } catch { }
            try { if (session != null) session.Dispose(); } catch { }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// While keys are captured and focus is inside this window, shortcut processing is
        /// swallowed, so menu keys and the like do nothing locally; OnHookKey sends those keys to
        /// the remote.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (captureKeys && ContainsFocus) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Same as ProcessCmdKey for dialog keys such as Tab, Enter and Esc, which would otherwise
        /// move focus or act on the form.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (captureKeys && ContainsFocus) return true;
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Every key counts as input, so no key is held back for dialog processing first.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        /// <summary>
        /// True when any of the given codes is in keysDown. ChordActive passes the left, right and
        /// generic Keys value of each modifier.
        /// </summary>
        private bool AnyHeld(params Keys[] keys)
        {
            foreach (Keys k in keys)
            {
                if (keysDown.Contains((ushort)k)) return true;
            }
            return false;
        }

        /// <summary>
        /// All three modifiers must be held, each by any of its variants. For example, LControlKey,
        /// RMenu and LShiftKey down gives true; letting go of Shift gives false.
        /// </summary>
        private bool ChordActive()
        {
            return AnyHeld(Keys.LControlKey, Keys.RControlKey, Keys.ControlKey)
                && AnyHeld(Keys.LMenu, Keys.RMenu, Keys.Menu)
                && AnyHeld(Keys.LShiftKey, Keys.RShiftKey, Keys.ShiftKey);
        }

        /// <summary>
        /// The form itself, an open transfer window and any open monitor window all count as
        /// foreground, so keys typed while one of them is in front still go to the remote. Any
        /// exception, for instance while reading Handle, gives false.
        /// </summary>
        internal bool IsForegroundWindow()
        {
            Func<bool> forTest = IsForegroundForTest;
            if (forTest != null) return forTest();
            try
            {
                IntPtr foreground = GetForegroundWindow();
                if (foreground == Handle) return true;
                if (transferWindow != null && !transferWindow.IsDisposed && foreground == transferWindow.Handle) return true;
                foreach (MonitorWindow w in splitWindows)
                {
                    if (!w.IsDisposed && foreground == w.Handle) return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides for each hooked key whether it goes to the remote, triggers a local chord, or is
        /// left alone. The result goes back to KeyboardHook: true for every key this method
        /// forwarded or acted on, false otherwise. keysDown is updated before the chord test, so
        /// the modifiers pressed before the chord key have already been forwarded, while the chord
        /// key itself is not. UI work is posted with BeginInvoke, so the callback returns before it
        /// runs.
        /// </summary>
        private bool OnHookKey(ushort vk, ushort scan, bool extended, bool down)
        {
            if (!captureKeys) return false;

            // A minimised window is never active, even if it still counts as foreground.
            bool active = IsForegroundWindow() && WindowState != FormWindowState.Minimized;
            // 前面でなくなっても、押したままのキーを離す分だけは送る
            if (!active && keysDown.Contains(vk))
            {
                // For example, Shift is held in the viewer and the user clicks another
                // application. Shift's later repeats and its key-up still reach the remote, and
                // the key-up removes it from keysDown, so the remote does not keep Shift down.
                if (!down) keysDown.Remove(vk);
                ForwardKey(vk, scan, extended, down);
                return true;
            }
            // Keys that were not already held go to the local system when the window is not
            // active.
            if (!active) return false;

            if (down) keysDown.Add(vk);
            else keysDown.Remove(vk);

            if (down && ChordActive())
            {
                Keys key = (Keys)vk;
                if (key == ViewerChord.Disconnect)
                {
                    BeginInvoke(new Action(Close));
                    return true;
                }
                if (key == ViewerChord.FullScreen)
                {
                    // The full-screen chord toggles whichever window is in front: a monitor window
                    // or the main window.
                    MonitorWindow split = ForegroundSplitWindow();
                    if (split != null) split.BeginInvoke(new Action(split.ToggleFullScreen));
                    else BeginInvoke(new Action(ToggleFullScreen));
                    return true;
                }
                if (key == ViewerChord.ToggleCapture)
                {
                    // The chord only turns capture off. With capture off this method returns false
                    // at its first line, so turning capture back on goes through the toolbar
                    // button.
                    BeginInvoke(new Action(() => SetCapture(false)));
                    return true;
                }
                if (key == ViewerChord.Keyframe)
                {
                    // The keyframe request is sent straight from the hook callback, without going
                    // to the UI thread.
                    session.RequestKeyframe();
                    return true;
                }
            }
            ForwardKey(vk, scan, extended, down);
            return true;
        }

        /// <summary>
        /// The one place that sends keys decided by OnHookKey and ReleaseHeldKeys. The test
        /// delegate, when set, receives the key instead of the session, and send failures are
        /// swallowed so they never reach the hook callback.
        /// </summary>
        private void ForwardKey(ushort vk, ushort scan, bool extended, bool down)
        {
            System.Action<ushort, ushort, bool, bool> forTest = SentKeyForTest;
            if (forTest != null)
            {
                forTest(vk, scan, extended, down);
                return;
            }
            try { session.SendKey(vk, scan, extended, down); } catch { }
        }

        /// <summary>
        /// Drives the decision logic directly, with no real hook installed.
        /// </summary>
        internal bool InvokeHookKeyForTest(ushort vk, ushort scan, bool extended, bool down)
        {
            return OnHookKey(vk, scan, extended, down);
        }

        internal HashSet<ushort> KeysDownForTest
        {
            get { return keysDown; }
        }

        /// <summary>
        /// Flow layout lets the buttons wrap onto more lines when the window is narrow.
        /// </summary>
        private ToolStrip NewKeyStrip()
        {
            var strip = new ToolStrip();
            strip.Font = UiScale.Px(strip.Font);
            strip.GripStyle = ToolStripGripStyle.Hidden;
            strip.RenderMode = ToolStripRenderMode.System;
            strip.LayoutStyle = ToolStripLayoutStyle.Flow;
            return strip;
        }

        /// <summary>
        /// A plain Button rather than a ToolStrip item, so it can sit in a grid cell. Its minimum
        /// width scales with DPI: 58 at a scale of 1.25 becomes 72 px. The Tag holds {vk, 0} in the
        /// same form as TapKeyButton, so TapKeyForTest can find it.
        /// </summary>
        private Button NavButton(string label, ushort vk, int minW)
        {
            var button = new Button();
            button.Text = label;
            button.Font = keysStripBottom.Font;
            button.FlatStyle = FlatStyle.System;
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.Margin = new Padding(1);
            button.Padding = new Padding(6, 2, 6, 2);
            button.MinimumSize = new Size((int)(minW * UiScale.DpiScale), 0);
            // Without a tab stop, clicking the button does not leave keyboard focus on it.
            button.TabStop = false;
            button.Tag = new ushort[] { vk, 0 };
            button.Click += (s, e) => SendTap(vk, 0);
            return button;
        }

        /// <summary>
        /// Two flowing strips share column 0 of keysGrid, and the navigation buttons sit in fixed
        /// cells to the right. F-key codes count up from 112: F1 gets 112 and F12 gets 123.
        /// </summary>
        private void BuildKeysStrip()
        {
            keysStripTop = NewKeyStrip();
            keysStripBottom = NewKeyStrip();

            var topItems = new List<ToolStripItem>();
            topItems.Add(TapKeyButton("ESC", 27, 0));
            // Sent by scan code only, with a virtual-key code of 0.
            topItems.Add(TapKeyButton("半角/全角", 0, 41));
            for (int n = 1; n <= 12; n++)
                topItems.Add(TapKeyButton("F" + n, (ushort)(112 + (n - 1)), 0));
            topItems.Add(TapKeyButton("PrtSc", 44, 0));
            keysStripTop.Items.AddRange(topItems.ToArray());

            var bottomItems = new List<ToolStripItem>();
            var altTab = new ToolStripButton("Alt+Tab");
            // Sent as one fixed sequence straight to the session: Alt down, Tab down and up, Alt
            // up. It bypasses keysDown, so nothing is left recorded as held.
            altTab.Click += (s, e) =>
            {
                try
                {
                    session.SendKey(18, 0, false, true);
                    session.SendKey(9, 0, false, true);
                    session.SendKey(9, 0, false, false);
                    session.SendKey(18, 0, false, false);
                }
                catch { }
                view.Focus();
            };
            bottomItems.Add(altTab);
            bottomItems.Add(TapKeyButton("Tab", 9, 0));
            // Kept in keyHoldButtons so UnlatchKeyButtons can uncheck them later.
            keyHoldButtons = new ToolStripButton[]
            {
                HoldKeyButton("Shift", 16), HoldKeyButton("Ctrl", 17), HoldKeyButton("Win", 91), HoldKeyButton("Alt", 18)
            };
            foreach (ToolStripButton b in keyHoldButtons) bottomItems.Add(b);
            keysStripBottom.Items.AddRange(bottomItems.ToArray());

            keysStripTop.Dock = DockStyle.Fill;
            keysStripBottom.Dock = DockStyle.Fill;

            keysGrid = new TableLayoutPanel();
            keysGrid.Dock = DockStyle.Top;
            keysGrid.AutoSize = true;
            keysGrid.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            keysGrid.Font = UiScale.Px(keysGrid.Font);
            keysGrid.Padding = new Padding(2);
            keysGrid.Visible = false;
            keysGrid.ColumnCount = 8;
            keysGrid.RowCount = 2;
            // 列 0 はキー列、1〜3 は Del/Home/End/PgUp/PgDn、4 は隙間、5〜7 は矢印キー
            for (int col = 0; col < 8; col++)
            {
                // Column 0 takes all spare width (100 percent), column 4 is a fixed 14-pixel gap,
                // and the other columns size to their buttons.
                SizeType type = SizeType.AutoSize;
                float width = 0f;
                if (col == 0)
                {
                    type = SizeType.Percent;
                    width = 100f;
                }
                else if (col == 4)
                {
                    type = SizeType.Absolute;
                    width = 14f;
                }
                keysGrid.ColumnStyles.Add(new ColumnStyle(type, width));
            }
            keysGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            keysGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            keysGrid.Controls.Add(keysStripTop, 0, 0);
            keysGrid.Controls.Add(keysStripBottom, 0, 1);
            // Row 0 holds Home, PgUp and the up arrow; row 1 holds Del, End, PgDn and the other
            // three arrows, so the arrows form an inverted T in columns 5 to 7.
            keysGrid.Controls.Add(NavButton("Home", 36, 58), 2, 0);
            keysGrid.Controls.Add(NavButton("PgUp", 33, 58), 3, 0);
            keysGrid.Controls.Add(NavButton("↑", 38, 44), 6, 0);
            keysGrid.Controls.Add(NavButton("Del", 46, 58), 1, 1);
            keysGrid.Controls.Add(NavButton("End", 35, 58), 2, 1);
            keysGrid.Controls.Add(NavButton("PgDn", 34, 58), 3, 1);
            keysGrid.Controls.Add(NavButton("←", 37, 44), 5, 1);
            keysGrid.Controls.Add(NavButton("↓", 40, 44), 6, 1);
            keysGrid.Controls.Add(NavButton("→", 39, 44), 7, 1);
        }

        private void ToggleKeysRow()
        {
            keysRowOn = !keysRowOn;
            keysGrid.Visible = keysRowOn;
        }

        /// <summary>
        /// Sends a full press and release, with the extended flag from InputInjector.IsExtendedKey,
        /// then gives focus back to the view so the following keys are not typed into the clicked
        /// button.
        /// </summary>
        private void SendTap(ushort vk, ushort scan)
        {
            bool extended = InputInjector.IsExtendedKey(vk);
            try
            {
                session.SendKey(vk, scan, extended, true);
                session.SendKey(vk, scan, extended, false);
            }
            catch { }
            view.Focus();
        }

        private ToolStripButton TapKeyButton(string label, ushort vk, ushort scan)
        {
            var button = new ToolStripButton(label);
            button.Tag = new ushort[] { vk, scan };
            button.Click += (s, e) => SendTap(vk, scan);
            return button;
        }

        /// <summary>
        /// A latching modifier. Checking it sends a key-down and adds the code to keysDown;
        /// unchecking sends the key-up and removes it. Because the code sits in keysDown,
        /// ChordActive and ReleaseHeldKeys treat it like a key held on the keyboard.
        /// </summary>
        private ToolStripButton HoldKeyButton(string label, ushort vk)
        {
            var button = new ToolStripButton(label);
            button.CheckOnClick = true;
            button.CheckedChanged += (s, e) =>
            {
                bool down = button.Checked;
                if (down) keysDown.Add(vk);
                else keysDown.Remove(vk);
                try { session.SendKey(vk, 0, InputInjector.IsExtendedKey(vk), down); } catch { }
                view.Focus();
            };
            return button;
        }

        internal ToolStrip KeysStripForTest
        {
            get { return keysStripBottom; }
        }

        internal bool KeysRowOnForTest
        {
            get { return keysRowOn; }
        }

        internal void ToggleKeysRowForTest()
        {
            ToggleKeysRow();
        }

        internal void SendTapForTest(ushort vk)
        {
            SendTap(vk, 0);
        }

        /// <summary>
        /// Looks for a tap button by label in either strip, then among the grid buttons, and taps
        /// it with the codes in its Tag. The hold buttons and Alt+Tab carry no such Tag and are
        /// never matched. Throws when nothing matches.
        /// </summary>
        internal void TapKeyForTest(string label)
        {
            foreach (ToolStrip strip in new ToolStrip[] { keysStripTop, keysStripBottom })
            {
                foreach (ToolStripItem item in strip.Items)
                {
                    if (item is ToolStripButton && item.Text == label && item.Tag is ushort[])
                    {
                        var codes = (ushort[])item.Tag;
                        SendTap(codes[0], codes[1]);
                        return;
                    }
                }
            }
            if (keysGrid != null)
            {
                foreach (Control control in keysGrid.Controls)
                {
                    if (control is Button && control.Text == label && control.Tag is ushort[])
                    {
                        var codes = (ushort[])control.Tag;
                        SendTap(codes[0], codes[1]);
                        return;
                    }
                }
            }
            throw new InvalidOperationException("キー列にありません: " + label);
        }

        /// <summary>
        /// Unchecks every latched hold button; each one's CheckedChanged handler then sends the
        /// key-up and removes the code from keysDown. When called off the UI thread, it posts
        /// itself to the UI thread.
        /// </summary>
        private void UnlatchKeyButtons()
        {
            if (keysStripBottom == null || keyHoldButtons.Length == 0) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UnlatchKeyButtons));
                return;
            }
            foreach (ToolStripButton b in keyHoldButtons)
            {
                if (b.Checked) b.Checked = false;
            }
        }

        private void SetCapture(bool on)
        {
            // Turning capture off releases everything held, so the remote keeps no key down once
            // local keys stop reaching it.
            captureKeys = on;
            captureButton.Text = on ? "キー透過 ON" : "キー透過 OFF";
            if (!on) ReleaseHeldKeys();
            UpdateStats();
        }

        /// <summary>
        /// Sends a key-up for each listed modifier code, whether or not it is recorded as held, so
        /// any modifier left down on the remote is released. Codes leave keysDown first, and
        /// latched buttons are unchecked last.
        /// </summary>
        private void ReleaseAllModifiers()
        {
            ushort[] modifiers = { 160, 161, 16, 162, 163, 17, 164, 165, 18, 91, 92 };
            foreach (ushort vk in modifiers)
            {
                keysDown.Remove(vk);
                try { session.SendKey(vk, 0, InputInjector.IsExtendedKey(vk), false); } catch { }
            }
            UnlatchKeyButtons();
        }

        /// <summary>
        /// Latched buttons are released first. Their handlers take their codes out of keysDown, so
        /// the copy taken next holds only hook-recorded keys and no key-up is sent twice. The set
        /// is copied and cleared before sending, so ForwardKey works through a fixed list.
        /// </summary>
        private void ReleaseHeldKeys()
        {
            UnlatchKeyButtons();
            if (keysDown.Count == 0) return;
            var held = new ushort[keysDown.Count];
            keysDown.CopyTo(held);
            keysDown.Clear();
            foreach (ushort vk in held)
                ForwardKey(vk, 0, InputInjector.IsExtendedKey(vk), false);
        }

        protected override void OnDeactivate(EventArgs e)
        {
            // Activation moved to another window, so everything still held on the remote is let
            // go.
            ReleaseHeldKeys();
            base.OnDeactivate(e);
        }

        /// <summary>
        /// Recognises mouse input this program produced itself, by the extra-info tag InputInjector
        /// uses or by MouseEchoHook's flag. Every view mouse handler drops such events so they are
        /// not sent back to the remote.
        /// </summary>
        private bool InjectedMouseEcho()
        {
            return GetMessageExtraInfo() == InputInjector.Tag || MouseEchoHook.LastEventWasOurs;
        }

        /// <summary>
        /// Plain hover moves go out only while the window is in front, but a drag with any button
        /// held keeps going either way. Moves are throttled: a move that Ticks.Within places within
        /// 8 of the last sent tick count is dropped. Drags are mapped through MapDrag so they can
        /// leave the view.
        /// </summary>
        internal void OnViewMouseMove(object sender, MouseEventArgs e)
        {
            if (InjectedMouseEcho()) return;
            var source = sender as RemoteView;
            if (source == null) return;
            // Only the main view drives the full-screen band reveal.
            if (source == view && fullScreen) UpdateToolbarReveal(e.Location);
            if (heldButtons == MouseButtonFlag.None && !IsForegroundWindow()) return;

            int now = Environment.TickCount;
            if (Ticks.Within(now, lastMouseSendTick, 8)) return;
            lastMouseSendTick = now;

            int rx, ry;
            bool mapped = heldButtons != MouseButtonFlag.None
                ? MapDrag(source, e.Location, out rx, out ry)
                : source.ToRemote(e.Location, out rx, out ry);
            if (!mapped) return;
            heldRx = rx;
            heldRy = ry;
            session.SendMouseMove(rx, ry);
        }

        /// <summary>
        /// Maps a drag point that may lie outside the source view. It tries the source view first,
        /// then whichever view lies under the same screen point, after Recalculate, and last the
        /// point clamped into the source view. For example, dragging from the main view onto a
        /// monitor window gives that monitor's remote coordinates.
        /// </summary>
        private bool MapDrag(RemoteView v, Point location, out int rx, out int ry)
        {
            rx = ry = 0;
            if (v.ToRemote(location, out rx, out ry)) return true;
            Point onScreen = v.PointToScreen(location);
            RemoteView other = ViewUnder(onScreen);
            if (other != null && other != v)
            {
                other.Recalculate();
                if (other.ToRemote(other.PointToClient(onScreen), out rx, out ry)) return true;
            }
            return v.ToRemoteClamped(location, out rx, out ry);
        }

        /// <summary>
        /// Handles capture taken away while buttons are still held and no MouseUp came. Each held
        /// button is released on the remote at the current pointer position, clamped into the view.
        /// When OnViewMouseUp releases capture, heldButtons is already None, so this returns at
        /// once.
        /// </summary>
        private void OnViewCaptureLost(object sender, EventArgs e)
        {
            var source = sender as RemoteView;
            if (source == null || source.Capture || heldButtons == MouseButtonFlag.None) return;
            MouseButtonFlag held = heldButtons;
            heldButtons = MouseButtonFlag.None;
            int rx, ry;
            if (!source.ToRemoteClamped(source.PointToClient(Control.MousePosition), out rx, out ry)) return;
            foreach (MouseButtonFlag flag in new[] { MouseButtonFlag.Left, MouseButtonFlag.Right, MouseButtonFlag.Middle, MouseButtonFlag.X1, MouseButtonFlag.X2 })
            {
                if ((held & flag) != MouseButtonFlag.None)
                    session.SendMouseButton(rx, ry, flag, false);
            }
        }

        /// <summary>
        /// Sends button-ups at the last known remote point. ApplySplit calls it when split turns
        /// off, since a press may still be held in a monitor window that is about to close.
        /// </summary>
        private void ReleaseHeldMouseButtons()
        {
            if (heldButtons == MouseButtonFlag.None) return;
            MouseButtonFlag held = heldButtons;
            heldButtons = MouseButtonFlag.None;
            foreach (MouseButtonFlag flag in new[] { MouseButtonFlag.Left, MouseButtonFlag.Right, MouseButtonFlag.Middle, MouseButtonFlag.X1, MouseButtonFlag.X2 })
            {
                if ((held & flag) != MouseButtonFlag.None)
                {
                    try { session.SendMouseButton(heldRx, heldRy, flag, false); } catch { }
                }
            }
        }

        /// <summary>
        /// The main view is checked first, then each open monitor window; null when the point is
        /// over none of them.
        /// </summary>
        private RemoteView ViewUnder(Point onScreen)
        {
            if (view.RectangleToScreen(view.ClientRectangle).Contains(onScreen)) return view;
            foreach (MonitorWindow w in splitWindows)
            {
                if (!w.IsDisposed && w.View.RectangleToScreen(w.View.ClientRectangle).Contains(onScreen))
                    return w.View;
            }
            return null;
        }

        /// <summary>
        /// A combined button value matches no case and maps to None.
        /// </summary>
        private static MouseButtonFlag Map(MouseButtons b)
        {
            switch (b)
            {
                case MouseButtons.Left: return MouseButtonFlag.Left;
                case MouseButtons.Right: return MouseButtonFlag.Right;
                case MouseButtons.Middle: return MouseButtonFlag.Middle;
                case MouseButtons.XButton1: return MouseButtonFlag.X1;
                case MouseButtons.XButton2: return MouseButtonFlag.X2;
                default: return MouseButtonFlag.None;
            }
        }

        /// <summary>
        /// A press outside the mapped picture is ignored entirely. Otherwise the button joins
        /// heldButtons and the view takes capture, so moves and the release keep arriving from
        /// outside it. The capture handler is removed before it is added, so repeated presses do
        /// not stack it.
        /// </summary>
        internal void OnViewMouseDown(object sender, MouseEventArgs e)
        {
            if (InjectedMouseEcho()) return;
            var source = sender as RemoteView;
            if (source == null) return;
            source.Focus();
            int rx, ry;
            if (!source.ToRemote(e.Location, out rx, out ry)) return;
            heldButtons |= Map(e.Button);
            heldRx = rx;
            heldRy = ry;
            source.MouseCaptureChanged -= OnViewCaptureLost;
            source.MouseCaptureChanged += OnViewCaptureLost;
            source.Capture = true;
            session.SendMouseButton(rx, ry, Map(e.Button), true);
        }

        /// <summary>
        /// Only the released button's bit is cleared, and capture ends only when no button is left
        /// held. The release position goes through MapDrag, so a release outside the view lands on
        /// another view or at the clamped edge.
        /// </summary>
        internal void OnViewMouseUp(object sender, MouseEventArgs e)
        {
            if (InjectedMouseEcho()) return;
            var source = sender as RemoteView;
            if (source == null) return;
            heldButtons &= ~Map(e.Button);
            if (heldButtons == MouseButtonFlag.None) source.Capture = false;
            int rx, ry;
            if (MapDrag(source, e.Location, out rx, out ry))
                session.SendMouseButton(rx, ry, Map(e.Button), false);
        }

        /// <summary>
        /// The wheel is ignored while the window is not in front or when the pointer is outside the
        /// picture.
        /// </summary>
        internal void OnViewMouseWheel(object sender, MouseEventArgs e)
        {
            if (InjectedMouseEcho()) return;
            var source = sender as RemoteView;
            if (source == null) return;
            if (!IsForegroundWindow()) return;
            int rx, ry;
            if (source.ToRemote(e.Location, out rx, out ry))
                session.SendMouseWheel(rx, ry, e.Delta, false);
        }

        /// <summary>
        /// Session callback that hands the refresh to the UI thread. BeginInvoke throws
        /// InvalidOperationException before the handle exists; OnHandleCreated catches up in that
        /// case.
        /// </summary>
        private void OnScreenInfo()
        {
            if (IsDisposed) return;
            try { BeginInvoke(new Action(RefreshScreenInfo)); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Rebuilds the monitor list under suppressConfigEvents, so selecting the current monitor
        /// does not send a config back. The entry whose Index equals session.CurrentMonitor is
        /// selected, otherwise the first entry.
        /// </summary>
        private void RefreshScreenInfo()
        {
            if (IsDisposed || closing || monitorBox == null || session == null) return;
            suppressConfigEvents = true;
            monitorBox.Items.Clear();
            int selected = 0;
            for (int i = 0; i < session.Monitors.Count; i++)
            {
                monitorBox.Items.Add(session.Monitors[i].Name);
                if (session.Monitors[i].Index == session.CurrentMonitor) selected = i;
            }
            if (monitorBox.Items.Count > 0) monitorBox.SelectedIndex = selected;
            suppressConfigEvents = false;
            UpdateTitle();
            clipboardButton.Enabled = session.RemoteAllowsClipboard;
            RefreshSplitAvailability();
            view.Invalidate();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (session != null && session.Monitors.Count > 0) RefreshScreenInfo();
        }

        /// <summary>
        /// Only monitors with a non-negative Index, a known position and a positive size can get
        /// their own window. They are sorted primary first, then by Top, then by Left. Example:
        /// primary at (0,0), others at (1920,0), (-1920,0) and (0,-1080) gives primary, (0,-1080),
        /// (-1920,0), (1920,0).
        /// </summary>
        private List<RemoteMonitor> SplittableMonitors()
        {
            var result = new List<RemoteMonitor>();
            if (session == null) return result;
            foreach (RemoteMonitor m in session.Monitors)
            {
                if (m.Index >= 0 && m.HasPosition && m.Width > 0 && m.Height > 0) result.Add(m);
            }
            // メインのモニタを先頭に、あとは上から、左から
            result.Sort((x, y) =>
                x.IsPrimary != y.IsPrimary ? (x.IsPrimary ? -1 : 1)
                : x.Top != y.Top ? x.Top.CompareTo(y.Top)
                : x.Left.CompareTo(y.Left));
            return result;
        }

        /// <summary>
        /// Drops monitors whose window the user closed, found in HiddenMonitors, except the first,
        /// which the main view always shows.
        /// </summary>
        private List<RemoteMonitor> VisibleMonitors()
        {
            List<RemoteMonitor> all = SplittableMonitors();
            if (session == null) return all;
            var visible = new List<RemoteMonitor>();
            for (int i = 0; i < all.Count; i++)
            {
                if (i <= 0 || !settings.HiddenMonitors.Contains(AppSettings.MonitorWindowKey(session.RemoteMachine, all[i].Index)))
                    visible.Add(all[i]);
            }
            return visible;
        }

        /// <summary>
        /// Keeps splitButton in step with the monitor list after each screen-info update. With
        /// fewer than two splittable monitors the button is disabled and split is turned off; the
        /// tooltip tells a remote that reports two or more monitors without positions apart from a
        /// one-monitor remote. With enough monitors, a saved preference turns split on when the
        /// plan or the trial allows. If split is already on, the whole desktop is requested and the
        /// regions are set again for the new layout.
        /// </summary>
        private void RefreshSplitAvailability()
        {
            if (splitButton == null) return;
            bool available = SplittableMonitors().Count >= 2;
            splitButton.Enabled = available;
            if (!available)
            {
                bool oldRemote = session != null && CountRealMonitors() >= 2;
                splitButton.ToolTipText = oldRemote
                    ? "接続先のClearRemoteが古いため、モニタの位置が分かりません。接続先を更新すると使えます。"
                    : "接続先が1画面なので分割できません。ダミープラグや仮想ディスプレイで画面を増やすと使えます。";
            }
            else
            {
                splitButton.ToolTipText = "接続先が複数モニタのとき、モニタごとに手元の別ウィンドウへ分けて表示します。\n接続は1本のままなので、モニタをまたぐドラッグもそのまま通ります。\n要らないモニタのウィンドウは閉じておけます。全部出し直すには、いったんオフにしてから入れ直してください。";
            }

            if (!available && splitButton.Checked)
            {
                suppressConfigEvents = true;
                splitButton.Checked = false;
                suppressConfigEvents = false;
                ApplySplit(false);
                return;
            }
            if (available && settings.SplitMonitors && !splitButton.Checked && (Licensing.IsPro || !splitTrialUsedUp))
            {
                suppressConfigEvents = true;
                splitButton.Checked = true;
                suppressConfigEvents = false;
                ApplySplit(true);
                return;
            }
            if (splitButton.Checked)
            {
                if (session.CurrentMonitor != -1) SelectWholeDesktop();
                ReapplySplitRegions();
            }
        }

        /// <summary>
        /// Counts entries with a non-negative Index, with or without position data;
        /// RefreshSplitAvailability compares this with the splittable count.
        /// </summary>
        private int CountRealMonitors()
        {
            int count = 0;
            foreach (RemoteMonitor m in session.Monitors)
            {
                if (m.Index >= 0) count++;
            }
            return count;
        }

        private static Rectangle RegionOf(RemoteMonitor m)
        {
            return new Rectangle(m.Left, m.Top, m.Width, m.Height);
        }

        /// <summary>
        /// Turning on starts the trial clock if it is not running; turning off adds the finished
        /// stretch to splitUsed. Switching on and off within one connection therefore adds up: 3
        /// minutes on, then off, then 2 more minutes gives 5. Monitor windows are always closed and
        /// rebuilt from scratch.
        /// </summary>
        private void ApplySplit(bool on)
        {
            if (on)
            {
                if (!splitClockRunning)
                {
                    splitOnSinceUtc = DateTime.UtcNow;
                    splitClockRunning = true;
                }
            }
            else if (splitClockRunning)
            {
                splitUsed += DateTime.UtcNow - splitOnSinceUtc;
                splitClockRunning = false;
                // A press may still be held in a monitor window that is about to close.
                ReleaseHeldMouseButtons();
            }

            CloseSplitWindows();
            view.SourceRegion = Rectangle.Empty;
            if (!on)
            {
                // Forgetting the hidden monitors makes every monitor show again the next time
                // split is turned on, as the tooltip promises.
                ForgetHiddenMonitors();
                view.Invalidate();
                UpdateTitle();
                return;
            }

            List<RemoteMonitor> monitors = VisibleMonitors();
            // With nothing to split, the button is unchecked quietly, so the handler does not run
            // ApplySplit again.
            if (monitors.Count < 1 || SplittableMonitors().Count < 2)
            {
                suppressConfigEvents = true;
                splitButton.Checked = false;
                suppressConfigEvents = false;
                view.Invalidate();
                UpdateTitle();
                return;
            }

            // Each view cuts its own monitor's region out of the shared picture, so the whole
            // desktop is requested. Every extra window shares the session's Decoder, the fit mode
            // and the current cursor shape.
            SelectWholeDesktop();
            view.SourceRegion = RegionOf(monitors[0]);
            UpdateTitle();
            for (int i = 1; i < monitors.Count; i++)
            {
                string machine = string.IsNullOrEmpty(session.RemoteMachine) ? "リモート" : session.RemoteMachine;
                var window = new MonitorWindow(this, string.Format("{0} — {1}", machine, monitors[i].Name), monitors[i].Index);
                window.View.Decoder = session.Decoder;
                window.View.SourceRegion = RegionOf(monitors[i]);
                window.View.FitToWindow = fitButton.Checked;
                window.View.ApplyCursorShape(lastShapeSeen);
                Rectangle remembered;
                if (RememberedPlacement(monitors[i].Index, out remembered))
                {
                    window.Bounds = remembered;
                }
                else
                {
                    // Without a usable stored placement, the window goes on the local screen
                    // LocalScreenFor picks. When that is the main window's own screen, i is passed
                    // to PlaceOn; otherwise 0.
                    Screen screen = LocalScreenFor(i);
                    bool sameAsMain = screen.DeviceName == Screen.FromControl(this).DeviceName;
                    window.PlaceOn(screen, sameAsMain ? i : 0);
                }
                window.FormClosing += OnSplitWindowClosing;
                window.FormClosed += OnSplitWindowClosed;
                splitWindows.Add(window);
                Log.Write(string.Format("モニタ別ウィンドウ: {0} を別ウィンドウに表示します", monitors[i].Name));
                window.Show();
            }
            view.Invalidate();
        }

        /// <summary>
        /// While split is on, the title names the monitor the main view shows; otherwise it gives
        /// the session's RemoteWidth by RemoteHeight.
        /// </summary>
        private void UpdateTitle()
        {
            string machine = string.IsNullOrEmpty(session.RemoteMachine) ? "接続先" : session.RemoteMachine;
            if (splitButton != null && splitButton.Checked)
            {
                List<RemoteMonitor> monitors = VisibleMonitors();
                if (monitors.Count >= 1)
                {
                    Text = string.Format("リモート: {0}  —  {1}", machine, monitors[0].Name);
                    return;
                }
            }
            Text = string.Format("リモート: {0}  ({1}x{2})", machine, session.RemoteWidth, session.RemoteHeight);
        }

        /// <summary>
        /// Pairs windows with monitors in order, so window k shows monitors[k+1]. Surplus windows
        /// or monitors on either side are left untouched. The Decoder is set again as well.
        /// </summary>
        private void ReapplySplitRegions()
        {
            List<RemoteMonitor> monitors = VisibleMonitors();
            if (monitors.Count < 2) return;
            view.SourceRegion = RegionOf(monitors[0]);
            view.Invalidate();
            for (int i = 0; i < splitWindows.Count && i + 1 < monitors.Count; i++)
            {
                splitWindows[i].View.Decoder = session.Decoder;
                splitWindows[i].View.SourceRegion = RegionOf(monitors[i + 1]);
                splitWindows[i].View.Invalidate();
            }
        }

        /// <summary>
        /// Removes every hidden-monitor key for this remote machine. The prefix is the key for
        /// index 0 cut after its last tab, so it matches that machine's keys for any index.
        /// Settings are marked for saving even when nothing matched.
        /// </summary>
        private void ForgetHiddenMonitors()
        {
            if (session == null || settings.HiddenMonitors.Count == 0) return;
            string prefix = AppSettings.MonitorWindowKey(session.RemoteMachine, 0);
            prefix = prefix.Substring(0, prefix.LastIndexOf('\t') + 1);
            for (int i = settings.HiddenMonitors.Count - 1; i >= 0; i--)
            {
                if (settings.HiddenMonitors[i].StartsWith(prefix, StringComparison.Ordinal))
                    settings.HiddenMonitors.RemoveAt(i);
            }
            settingsNeedSaving = true;
        }

        /// <summary>
        /// With split on, only the whole desktop is requested, and SelectWholeDesktop sends a
        /// config only when the session is not on it already.
        /// </summary>
        private void SendInitialCaptureConfig()
        {
            if (splitButton != null && splitButton.Checked)
            {
                SelectWholeDesktop();
                return;
            }
            session.SendConfig(settings.Preset, session.CurrentMonitor);
        }

        /// <summary>
        /// Looks for the monitor entry with Index -1, selects it in monitorBox quietly and requests
        /// it with the current quality. Does nothing when it is already current or when there is no
        /// such entry.
        /// </summary>
        private void SelectWholeDesktop()
        {
            if (session.CurrentMonitor == -1) return;
            for (int i = 0; i < session.Monitors.Count; i++)
            {
                if (session.Monitors[i].Index == -1)
                {
                    suppressConfigEvents = true;
                    monitorBox.SelectedIndex = i;
                    suppressConfigEvents = false;
                    session.SendConfig((QualityPreset)qualityBox.SelectedIndex, -1);
                    return;
                }
            }
        }

        /// <summary>
        /// Prefers local screens other than the one holding the main window, cycling through them:
        /// with two other screens, ordinals 1, 2 and 3 map to the first, the second and the first
        /// again. With only one local screen, that screen is returned.
        /// </summary>
        private Screen LocalScreenFor(int ordinal)
        {
            Screen own = Screen.FromControl(this);
            var others = new List<Screen>();
            foreach (Screen s in Screen.AllScreens)
            {
                if (s.DeviceName != own.DeviceName) others.Add(s);
            }
            if (others.Count == 0) return own;
            return others[(ordinal - 1) % others.Count];
        }

        /// <summary>
        /// A stored placement counts only if it is at least 200x150 and overlaps some screen's
        /// working area by at least 120x80, so a window is never restored off every screen.
        /// </summary>
        private bool RememberedPlacement(int monitorIndex, out Rectangle bounds)
        {
            bounds = Rectangle.Empty;
            string key = AppSettings.MonitorWindowKey(session.RemoteMachine, monitorIndex);
            if (!settings.MonitorWindows.TryGetValue(key, out bounds)) return false;
            if (bounds.Width < 200 || bounds.Height < 150) return false;
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle overlap = Rectangle.Intersect(s.WorkingArea, bounds);
                if (overlap.Width >= 120 && overlap.Height >= 80) return true;
            }
            return false;
        }

        /// <summary>
        /// Each monitor window's placement is recorded however it closes, so it reopens in the same
        /// place.
        /// </summary>
        private void OnSplitWindowClosing(object sender, FormClosingEventArgs e)
        {
            var window = sender as MonitorWindow;
            if (window == null || session == null) return;
            string key = AppSettings.MonitorWindowKey(session.RemoteMachine, window.MonitorIndex);
            settings.MonitorWindows[key] = window.PlacementToRemember;
            // Only a user close during a normal session marks the monitor hidden. Closing the
            // viewer, or turning split off, must not hide monitors for next time: CloseSplitWindows
            // takes its windows out of the list first, and a Close from code reports UserClosing too.
            if (!closing && e.CloseReason == CloseReason.UserClosing && splitWindows.Contains(window) && !settings.HiddenMonitors.Contains(key))
            {
                settings.HiddenMonitors.Add(key);
                Log.Write("モニタ別ウィンドウを閉じました: " + window.Text);
            }
            settingsNeedSaving = true;
        }

        /// <summary>
        /// The flag is cleared before Save, so a failed save is not tried again until something
        /// sets the flag anew.
        /// </summary>
        private void SaveSettingsIfNeeded()
        {
            if (!settingsNeedSaving) return;
            settingsNeedSaving = false;
            try { settings.Save(); } catch { }
        }

        /// <summary>
        /// Uses the stored bounds for this host only if they are at least 400x300 and overlap some
        /// screen's working area by at least 200x120; otherwise the centred default stays. The
        /// maximised state is stored and restored separately. Any failure leaves the defaults.
        /// </summary>
        private void RestoreRememberedPlacement()
        {
            try
            {
                string key = AppSettings.ViewerWindowKey(target.Host);
                Rectangle remembered;
                if (!settings.ViewerWindows.TryGetValue(key, out remembered)) return;
                if (remembered.Width < 400 || remembered.Height < 300) return;
                bool onScreen = false;
                foreach (Screen s in Screen.AllScreens)
                {
                    Rectangle overlap = Rectangle.Intersect(s.WorkingArea, remembered);
                    if (overlap.Width >= 200 && overlap.Height >= 120)
                    {
                        onScreen = true;
                        break;
                    }
                }
                if (!onScreen) return;
                StartPosition = FormStartPosition.Manual;
                Bounds = remembered;
                if (settings.ViewerMaximised.Contains(key)) WindowState = FormWindowState.Maximized;
            }
            catch { }
        }

        /// <summary>
        /// Stores the normal-state bounds: the saved windowed bounds while in full screen, Bounds
        /// in the normal state, RestoreBounds when maximised or minimised. Bounds under 400x300 are
        /// not stored, matching the check on restore, and full screen is never recorded as
        /// maximised.
        /// </summary>
        private void RememberPlacement()
        {
            try
            {
                if (target == null) return;
                string key = AppSettings.ViewerWindowKey(target.Host);
                Rectangle bounds = fullScreen ? windowedBounds
                    : WindowState == FormWindowState.Normal ? Bounds
                    : RestoreBounds;
                if (bounds.Width < 400 || bounds.Height < 300) return;
                settings.ViewerWindows[key] = bounds;
                bool maximised = !fullScreen && WindowState == FormWindowState.Maximized;
                if (maximised)
                {
                    if (!settings.ViewerMaximised.Contains(key)) settings.ViewerMaximised.Add(key);
                }
                else
                {
                    settings.ViewerMaximised.Remove(key);
                }
                settingsNeedSaving = true;
            }
            catch { }
        }

        /// <summary>
        /// The list is emptied before the windows close, so OnSplitWindowClosing does not mark them
        /// hidden. FormClosed is unhooked, so OnSplitWindowClosed does not run. FormClosing still
        /// fires and records each placement, which is saved at the end.
        /// </summary>
        private void CloseSplitWindows()
        {
            MonitorWindow[] windows = splitWindows.ToArray();
            splitWindows.Clear();
            foreach (MonitorWindow w in windows)
            {
                w.FormClosed -= OnSplitWindowClosed;
                try { w.Close(); } catch { }
            }
            SaveSettingsIfNeeded();
        }

        /// <summary>
        /// Runs only for windows the user closes one at a time, since CloseSplitWindows unhooks
        /// this handler first.
        /// </summary>
        private void OnSplitWindowClosed(object sender, FormClosedEventArgs e)
        {
            if (closing || IsDisposed) return;
            var window = sender as MonitorWindow;
            if (window != null) splitWindows.Remove(window);
            SaveSettingsIfNeeded();
        }

        internal bool CapturingKeys
        {
            get { return captureKeys; }
        }

        /// <summary>
        /// Finds the monitor window in front, so the full-screen chord acts on it instead of the
        /// main window.
        /// </summary>
        private MonitorWindow ForegroundSplitWindow()
        {
            IntPtr foreground = GetForegroundWindow();
            foreach (MonitorWindow w in splitWindows)
            {
                if (!w.IsDisposed && w.Handle == foreground) return w;
            }
            return null;
        }

        /// <summary>
        /// Merges repaint requests. Only the caller that flips pendingInvalidate from 0 to 1 posts
        /// one, and the posted call resets it before invalidating. Example: three frames before the
        /// UI thread runs it give a single repaint, and a frame that arrives during that repaint
        /// posts another.
        /// </summary>
        private void OnFrameApplied(Rectangle dirty)
        {
            if (Interlocked.Exchange(ref pendingInvalidate, 1) == 1) return;
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    Interlocked.Exchange(ref pendingInvalidate, 0);
                    view.Invalidate();
                    foreach (MonitorWindow w in splitWindows)
                    {
                        if (!w.IsDisposed) w.View.Invalidate();
                    }
                }));
            }
            catch (InvalidOperationException) { }
        }

        private void OnCursorMoved(int x, int y, bool visible, CursorShape shape)
        {
            // The main view's cursor is set directly from the calling thread; the monitor windows
            // are updated through BeginInvoke.
            view.RemoteCursor = new Point(x, y);
            view.RemoteCursorVisible = visible;
            // The monitor windows are opened and closed on the UI thread, so their list is read there.
            if (splitWindows.Count > 0 && !IsDisposed)
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        foreach (MonitorWindow w in splitWindows)
                        {
                            if (!w.IsDisposed)
                            {
                                w.View.RemoteCursor = new Point(x, y);
                                w.View.RemoteCursorVisible = visible;
                            }
                        }
                    }));
                }
                catch (InvalidOperationException) { }
            }
            // The shape is applied only when it differs from the last one seen, so an unchanged
            // shape posts no work.
            if (shape == lastShapeSeen || IsDisposed) return;
            lastShapeSeen = shape;
            try { BeginInvoke(new Action(() => ApplyCursorShapeEverywhere(shape))); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Called on the UI thread; skips views whose window is already disposed.
        /// </summary>
        private void ApplyCursorShapeEverywhere(CursorShape shape)
        {
            if (!IsDisposed) view.ApplyCursorShape(shape);
            foreach (MonitorWindow w in splitWindows)
            {
                if (!w.IsDisposed) w.View.ApplyCursorShape(shape);
            }
        }

        /// <summary>
        /// Empty text is ignored, so a failed read on the remote never wipes the local clipboard.
        /// The write uses up to 10 retries 50 ms apart. The sequence number is read after writing,
        /// so the next UpdateStats sees no change and does not send the text back, and any pending
        /// re-reads are cancelled.
        /// </summary>
        private void OnClipboardReceived(string text)
        {
            if (!syncClipboard || text == null) return;
            if (text.Length == 0)
            {
                Log.Write("相手から空のコピーが届きました。手元のクリップボードは変えません（相手側で読み取りに失敗しています）");
                return;
            }
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    lastClipboardSent = text;
                    lastClipboardImageId = "";
                    bool applied = false;
                    try
                    {
                        Clipboard.SetDataObject(text, true, 10, 50);
                        applied = true;
                    }
                    catch { }
                    if (applied)
                        Log.Write(string.Format("相手のコピーを手元のクリップボードへ反映しました（文字 {0} 字）", text.Length));
                    else
                        Log.Write("相手のコピーを手元のクリップボードへ反映できませんでした（他のソフトが掴んでいます）");
                    try { lastClipboardSeq = GetClipboardSequenceNumber(); } catch { }
                    clipReadTriesLeft = 0;
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Shows the copy cursor only for file drops, and only when the remote allows files; the
        /// hint tells where the files will land.
        /// </summary>
        internal void OnPictureDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.None;
            if (session == null || !session.RemoteAllowsFiles) return;
            if (e.Data == null || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            e.Effect = DragDropEffects.Copy;
            ShowLocalHint("離すと、相手の " + DropDestinationFolder() + " へ送ります");
        }

        /// <summary>
        /// Folders are counted and refused with one message, but plain files in the same drop still
        /// go ahead. After the size confirmation, each file is queued with a remote path made of
        /// the destination folder and its file name. dropTotal grows, so a drop made while an
        /// earlier batch runs joins that batch's count.
        /// </summary>
        internal void OnPictureDragDrop(object sender, DragEventArgs e)
        {
            if (session == null || e.Data == null) return;
            if (!session.RemoteAllowsFiles)
            {
                MessageBox.Show(this,
                    "接続先が［ファイルの送受信］を許可していません。\n\n相手のPCの ClearRemote で、［このPCを公開する］→［接続してきた相手に許可する操作］の［ファイルの送受信］にチェックを入れてもらってください。",
                    "ファイル転送", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (dropped == null || dropped.Length == 0) return;

            var files = new List<string>();
            int folders = 0;
            foreach (string path in dropped)
            {
                if (Directory.Exists(path)) folders++;
                else if (File.Exists(path)) files.Add(path);
            }
            if (folders > 0)
            {
                MessageBox.Show(this, "フォルダは送れません。中のファイルを選んで落としてください。",
                    "ファイル転送", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            if (files.Count == 0) return;

            string destination = DropDestinationFolder();
            if (!ConfirmTransferSize(files, "送信", destination)) return;
            dropFolder = destination;
            foreach (string path in files)
                dropQueue.Enqueue(new KeyValuePair<string, string>(path, FileService.Combine(destination, Path.GetFileName(path))));
            dropTotal += files.Count;
            PumpDropQueue();
        }

        /// <summary>
        /// A file whose size cannot be read counts as 0 bytes in the total.
        /// </summary>
        private bool ConfirmTransferSize(List<string> localFiles, string verb, string destination)
        {
            long total = 0L;
            foreach (string path in localFiles)
            {
                try { total += new FileInfo(path).Length; } catch { }
            }
            return ConfirmTransferSize(localFiles.Count, total, verb, destination);
        }

        private bool ConfirmTransferSize(int count, long totalBytes, string verb, string destination)
        {
            string size = FileService.DescribeSize(totalBytes);
            string message = string.Format(
                "PC のあいだで {0} を{1}します。\n\n\u3000ファイル数 : {2} 個\n\u3000合計サイズ : {0}\n\u3000置き場所\u3000 : {3}\n\n回線の速さによっては時間がかかります。続けますか？",
                size, verb, count, destination);
            return MessageBox.Show(this, message, "ファイルの" + verb, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
        }

        /// <summary>
        /// Starts at most one upload at a time. When idle with an empty queue after a batch, it
        /// shows the summary and resets the counters. A file whose upload cannot start is logged
        /// and skipped by calling this method again for the next one. Example: three files, the
        /// second fails to start: dropDone ends at 2, and the summary says 2 files.
        /// </summary>
        private void PumpDropQueue()
        {
            if (dropActive != null || dropQueue.Count == 0)
            {
                if (dropActive == null && dropQueue.Count == 0 && dropTotal > 0)
                {
                    ShowLocalHint(string.Format("{0} 個のファイルを {1} へ送りました", dropDone, dropFolder));
                    Log.Write(string.Format("ファイルを送りました: {0} 個 → {1}", dropDone, dropFolder));
                    dropTotal = 0;
                    dropDone = 0;
                }
                return;
            }
            KeyValuePair<string, string> next = dropQueue.Dequeue();
            string local = next.Key;
            try
            {
                dropActive = session.StartUpload(local, next.Value);
                ShowLocalHint(string.Format("送信中 ({0}/{1}): {2}", dropDone + 1, dropTotal, Path.GetFileName(local)));
            }
            catch (Exception ex)
            {
                Log.Write("ファイルを送れませんでした: " + ex.Message);
                dropActive = null;
                PumpDropQueue();
            }
        }

        /// <summary>
        /// Ignores transfers other than the active drop upload, matched by Id. On the UI thread it
        /// clears dropActive, counts a success or shows the error, and moves on to the next file.
        /// </summary>
        private void OnDropTransferFinished(TransferState t, string error)
        {
            if (IsDisposed || closing) return;
            if (dropActive == null || t == null || t.Id != dropActive.Id) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || closing) return;
                    string name = Path.GetFileName(dropActive.LocalPath);
                    dropActive = null;
                    if (string.IsNullOrEmpty(error))
                    {
                        dropDone++;
                    }
                    else
                    {
                        Log.Write("送れませんでした (" + name + "): " + error);
                        ShowLocalHint("送れませんでした: " + name + " — " + error);
                    }
                    PumpDropQueue();
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Uses the remote folder open in the transfer window when there is one; otherwise the
        /// fixed default folder.
        /// </summary>
        private string DropDestinationFolder()
        {
            FileTransferForm window = transferWindow;
            if (window != null && !window.IsDisposed)
            {
                string folder = window.CurrentRemoteFolder;
                if (!string.IsNullOrEmpty(folder)) return folder;
            }
            return DefaultDropFolder;
        }

        /// <summary>
        /// Stores the offer and promises CF_HDROP on the local clipboard. Nothing is downloaded
        /// until a paste target asks for the data through WndProc.
        /// </summary>
        private void OnClipboardFilesReceived(ClipboardFileOffer offer)
        {
            if (!syncClipboard || offer == null || offer.Files.Count == 0) return;
            if (IsDisposed || closing) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || closing) return;
                    remoteFiles = offer;
                    if (PromiseRemoteFiles())
                    {
                        ShowLocalHint(string.Format("相手が {0} 個のファイルをコピーしました（{1}）。貼り付けると受信します",
                            offer.Files.Count, FileService.DescribeSize(offer.TotalBytes)));
                        return;
                    }
                    ShowLocalHint("相手がファイルをコピーしましたが、こちらのクリップボードを確保できませんでした。もう一度コピーしてください");
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// CF_HDROP を遅延描画で載せる。中身は貼り付け先から求められた時に受信する。
        /// </summary>
        private bool PromiseRemoteFiles()
        {
            // Up to three tries, 40 ms apart, to open the clipboard. Emptying it while this window
            // has it open makes the window the owner, so the render messages come here; the null
            // data handle is the promise. The sequence number is read at once, so UpdateStats does
            // not treat this change as a local copy.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (OpenClipboard(Handle))
                {
                    try
                    {
                        EmptyClipboard();
                        SetClipboardData(CF_HDROP, IntPtr.Zero);
                        lastClipboardSent = "";
                        lastClipboardImageId = "";
                        try { lastClipboardSeq = GetClipboardSequenceNumber(); } catch { }
                        clipReadTriesLeft = 0;
                        return true;
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
                Thread.Sleep(40);
            }
            Log.Write("クリップボードを確保できませんでした（他のプログラムが使用中）");
            return false;
        }

        /// <summary>
        /// Answers the delayed-rendering requests itself and does not pass them on. WM_RENDERFORMAT
        /// arrives while the requester already has the clipboard open, so data is set without
        /// opening it; on WM_RENDERALLFORMATS the owner has to open the clipboard first.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if ((m.Msg == WM_RENDERFORMAT && (uint)m.WParam.ToInt64() == CF_HDROP) || m.Msg == WM_RENDERALLFORMATS)
            {
                DeliverRemoteFiles(m.Msg == WM_RENDERALLFORMATS);
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Downloads every offered file, one after another, into a fresh stage folder under the
        /// temp path, and only then gives the system an HDROP listing them, so a paste gets every
        /// file or none. A request that comes while a download runs is refused. After a disconnect
        /// the offer is dropped, and any file that fails also drops the offer, so the user has to
        /// copy again.
        /// </summary>
        private void DeliverRemoteFiles(bool openFirst)
        {
            ClipboardFileOffer offer = remoteFiles;
            if (offer == null || offer.Files.Count == 0 || session == null) return;
            if (delivering)
            {
                Log.Write("受信中にもう一度求められました。二重には受け取りません。");
                return;
            }
            if (closing || IsDisposed || !session.IsConnected)
            {
                remoteFiles = null;
                Log.Write("切断後の貼り付けでした。受信せずに断ります。");
                ShowLocalHint("接続が切れているため、コピーされたファイルは受け取れません");
                return;
            }

            ShowLocalHint(string.Format("受信しています（{0}）…", FileService.DescribeSize(offer.TotalBytes)));
            string stage;
            try
            {
                string root = Path.Combine(Path.GetTempPath(), "ClearRemote", "貼り付け");
                Directory.CreateDirectory(root);
                // Old stage folders are cleared before the new one is made.
                TidyOldPasteFolders(root);
                // The name is the local time as yyyyMMdd-HHmmss, then a dash and this serial, so
                // two pastes in the same second get different folders, for example ending in -1
                // and -2.
                pasteSerial++;
                stage = Path.Combine(root, string.Format("{0:yyyyMMdd-HHmmss}-{1}", DateTime.Now, pasteSerial));
                Directory.CreateDirectory(stage);
            }
            catch (Exception ex)
            {
                Log.Write("一時フォルダを作れません: " + ex.Message);
                return;
            }

            delivering = true;
            try
            {
                var received = new List<string>();
                foreach (ClipboardFileEntry entry in offer.Files)
                {
                    string landed = FetchOneNow(entry, stage);
                    if (landed == null)
                    {
                        remoteFiles = null;
                        Log.Write("受信できませんでした: " + entry.Name);
                        ShowLocalHint("受信できませんでした: " + entry.Name + " — もう一度コピーしてください");
                        return;
                    }
                    received.Add(landed);
                }
                if (received.Count == 0) return;

                // When DropFiles.Build returns a zero handle, no data is set and the promise stays
                // unfilled.
                IntPtr hDrop = DropFiles.Build(received);
                if (hDrop == IntPtr.Zero) return;
                bool opened = false;
                try
                {
                    if (openFirst)
                    {
                        opened = OpenClipboard(Handle);
                        if (!opened) return;
                    }
                    SetClipboardData(CF_HDROP, hDrop);
                    Log.Write(string.Format("貼り付けのために {0} 個を受信しました", received.Count));
                    ShowLocalHint(string.Format("{0} 個を受け取りました", received.Count));
                }
                finally
                {
                    if (opened) CloseClipboard();
                }
            }
            finally
            {
                delivering = false;
            }
        }

        /// <summary>
        /// Deletes stage folders whose last write is a day old or older. A folder that is in use or
        /// fails to delete is skipped.
        /// </summary>
        private static void TidyOldPasteFolders(string root)
        {
            try
            {
                foreach (string dir in Directory.GetDirectories(root))
                {
                    try
                    {
                        if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(dir) < TimeSpan.FromDays(1)) continue;
                        Directory.Delete(dir, true);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// 1個を受信し終わるまで待つ。受け取れなかったら <c>null</c>。
        /// </summary>
        private string FetchOneNow(ClipboardFileEntry entry, string stage)
        {
            // Only the last part of the offered name is kept, and an empty name, "." or ".." is
            // rejected. The full-path check then requires the destination's parent to be the stage
            // folder itself, so every file lands directly inside it.
            string name = Path.GetFileName(entry.Name);
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
            {
                Log.Write("受け取れないファイル名です: " + entry.Name);
                return null;
            }
            string destination = Path.Combine(stage, name);
            string stageFull = Path.GetFullPath(stage).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(destination)), stageFull, StringComparison.OrdinalIgnoreCase))
            {
                Log.Write("受け取れないファイル名です: " + entry.Name);
                return null;
            }
            // Blocks the calling thread until the finish event for this transfer's Id comes,
            // checking every 250 ms. It returns null on a disconnect, after 30 seconds with no
            // progress for this transfer, or after 10 minutes in all; the handlers are removed in
            // every case. A finish with a non-null error leaves landed null.
            using (var done = new ManualResetEvent(false))
            {
                TransferState mine = null;
                string landed = null;
                Action<TransferState, string> onFinished = (t, error) =>
                {
                    if (mine == null || t == null || t.Id != mine.Id) return;
                    if (error == null) landed = t.LocalPath;
                    try { done.Set(); } catch { }
                };
                DateTime lastProgress = DateTime.UtcNow;
                Action<TransferState> onProgress = t =>
                {
                    if (mine != null && t != null && t.Id == mine.Id) lastProgress = DateTime.UtcNow;
                };

                session.TransferFinished += onFinished;
                session.TransferProgress += onProgress;
                try
                {
                    mine = session.StartDownload(entry.Path, destination, true);
                    lastProgress = DateTime.UtcNow;
                    DateTime deadline = DateTime.UtcNow.AddMinutes(10);
                    while (!done.WaitOne(250))
                    {
                        if (session == null || !session.IsConnected)
                        {
                            Log.Write("受信の途中で接続が切れました: " + entry.Name);
                            return null;
                        }
                        if (DateTime.UtcNow - lastProgress > TimeSpan.FromSeconds(30))
                        {
                            Log.Write("受信が進まなくなりました（30秒）: " + entry.Name);
                            return null;
                        }
                        if (DateTime.UtcNow >= deadline) return null;
                    }
                }
                finally
                {
                    session.TransferFinished -= onFinished;
                    session.TransferProgress -= onProgress;
                }
                return landed;
            }
        }

        private void OnClipboardImageReceived(byte[] png)
        {
            if (!syncClipboard || png == null || png.Length == 0) return;
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // The id is recorded before the image is written, so UpdateStats sees the same
                    // id and does not send this image back.
                    lastClipboardImageId = ClipboardMonitor.IdOf(png);
                    lastClipboardSent = "";
                    try
                    {
                        using (var stream = new MemoryStream(png))
                        using (Image image = Image.FromStream(stream))
                        using (var bitmap = new Bitmap(image))
                        {
                            Clipboard.SetImage(bitmap);
                        }
                    }
                    catch { }
                    // Reading the sequence number after the write keeps the next poll from seeing
                    // this change as a local copy.
                    try { lastClipboardSeq = GetClipboardSequenceNumber(); } catch { }
                    clipReadTriesLeft = 0;
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// A disconnect while an update is awaited is taken as the remote restarting, and a
        /// reconnect begins; any other disconnect shows the reason and closes the form.
        /// </summary>
        private void OnDisconnected(string reason)
        {
            if (IsDisposed || closing) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || closing) return;
                    if (awaitingUpdateRestart)
                    {
                        BeginReconnect();
                        return;
                    }
                    statsLabel.Text = "切断: " + reason;
                    Close();
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Arms awaitingUpdateRestart, asks the remote to update, and starts a one-shot 40-second
        /// timer. If a disconnect comes first, OnDisconnected reconnects and FinishReconnect clears
        /// the flag, so the timer finds it false and only disposes itself.
        /// </summary>
        internal void RequestRemoteUpdate()
        {
            awaitingUpdateRestart = true;
            session.SendUpdateNow();
            // 40 秒たっても切断が来なければ、更新は行われなかったと判断する
            var verdict = new System.Windows.Forms.Timer();
            verdict.Interval = 40000;
            verdict.Tick += (s, e) =>
            {
                verdict.Stop();
                verdict.Dispose();
                if (IsDisposed || closing || !awaitingUpdateRestart) return;
                awaitingUpdateRestart = false;
                ShowLocalHint("接続先は更新されませんでした。新しい版が無いか、接続先が配布元のフォルダを読めていません");
                Log.Write("接続先へ更新を要求しましたが、切断が来ませんでした（更新は行われていません）");
            };
            verdict.Start();
        }

        internal int BandHeightForTest
        {
            get { return toolbar.Height + status.Height; }
        }

        internal Rectangle PictureBoundsForTest
        {
            get { return view.Bounds; }
        }

        internal void FullScreenCycleForTest()
        {
            ToggleFullScreen();
            UpdateToolbarReveal(new Point(1, 1));
            UpdateToolbarReveal(new Point(1, 99999));
            ToggleFullScreen();
        }

        internal string[] MonitorListForTest
        {
            get
            {
                var names = new string[monitorBox.Items.Count];
                for (int i = 0; i < names.Length; i++) names[i] = Convert.ToString(monitorBox.Items[i]);
                return names;
            }
        }

        internal string MonitorSelectionForTest
        {
            get { return Convert.ToString(monitorBox.SelectedItem); }
        }

        internal bool SplitOfferedForTest
        {
            get { return splitButton.Enabled; }
        }

        internal string[] SplitOrderForTest
        {
            get
            {
                List<RemoteMonitor> monitors = SplittableMonitors();
                var names = new string[monitors.Count];
                for (int i = 0; i < names.Length; i++) names[i] = monitors[i].Name;
                return names;
            }
        }

        internal void RefreshFromSessionForTest()
        {
            OnScreenInfo();
        }

        internal Form[] SplitWindowsForTest
        {
            get { return splitWindows.ToArray(); }
        }

        internal void SetSplitForTest(bool on)
        {
            splitButton.Checked = on;
        }

        internal void SendInitialCaptureConfigForTest()
        {
            SendInitialCaptureConfig();
        }

        internal bool SplitStillOnForTest
        {
            get { return splitButton.Checked; }
        }

        internal bool IsReconnecting
        {
            get { return reconnecting; }
        }

        internal bool IsSessionConnected
        {
            get { return session != null && session.IsConnected; }
        }

        internal void ShowLocalHint(string text)
        {
            OnHint(text);
        }

        /// <summary>
        /// Session hints and local hints share the label. Each is shown for 25 seconds from its
        /// latest call, because every call pushes hintExpiresTick forward.
        /// </summary>
        private void OnHint(string text)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || closing) return;
                    hintLabel.ForeColor = Color.FromArgb(90, 45, 0);
                    hintLabel.BackColor = Color.FromArgb(255, 232, 150);
                    hintLabel.Text = "  ⚠ " + text + "  ";
                    hintLabel.Visible = true;
                    hintExpiresTick = Environment.TickCount + 25000;
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Points every view at the new session's Decoder and subscribes to all session events;
        /// DetachSession removes the same set. Screen info is applied at once when the handle
        /// exists and the session already knows its monitors.
        /// </summary>
        private void AttachSession(ViewerSession s)
        {
            session = s;
            view.Decoder = s.Decoder;
            foreach (MonitorWindow w in splitWindows)
            {
                if (!w.IsDisposed) w.View.Decoder = s.Decoder;
            }
            s.ScreenInfoChanged += OnScreenInfo;
            s.FrameApplied += OnFrameApplied;
            s.CursorMoved += OnCursorMoved;
            s.ClipboardReceived += OnClipboardReceived;
            s.ClipboardImageReceived += OnClipboardImageReceived;
            s.ClipboardFilesReceived += OnClipboardFilesReceived;
            s.TransferFinished += OnDropTransferFinished;
            s.HintReceived += OnHint;
            s.Disconnected += OnDisconnected;
            if (IsHandleCreated && s.Monitors.Count > 0) RefreshScreenInfo();
        }

        /// <summary>
        /// The cursor is reset to the arrow, since no cursor updates come until a new session is
        /// attached.
        /// </summary>
        private void DetachSession(ViewerSession s)
        {
            if (s == null) return;
            s.ScreenInfoChanged -= OnScreenInfo;
            s.FrameApplied -= OnFrameApplied;
            s.CursorMoved -= OnCursorMoved;
            s.ClipboardReceived -= OnClipboardReceived;
            s.ClipboardImageReceived -= OnClipboardImageReceived;
            s.ClipboardFilesReceived -= OnClipboardFilesReceived;
            s.TransferFinished -= OnDropTransferFinished;
            s.HintReceived -= OnHint;
            s.Disconnected -= OnDisconnected;
            lastShapeSeen = CursorShape.Arrow;
            ApplyCursorShapeEverywhere(CursorShape.Arrow);
        }

        /// <summary>
        /// Used after a remote update and when the free-plan limit dialog is answered with Yes. The
        /// hook is removed, held keys are released and the transfer window is closed. The
        /// connection-limit and split-trial counters are reset so the new connection starts fresh.
        /// The old session is detached and disposed before the worker starts.
        /// </summary>
        private void BeginReconnect()
        {
            if (reconnecting || closing || IsDisposed) return;
            reconnecting = true;
            hadHook = hookInstalled;
            hook.Uninstall();
            hookInstalled = false;
            ReleaseHeldKeys();
            if (transferWindow != null)
            {
                try { transferWindow.Close(); } catch { }
                transferWindow = null;
            }
            sessionStartUtc = DateTime.UtcNow;
            splitTrialUsedUp = false;
            warnedAboutSplit = false;
            splitUsed = TimeSpan.Zero;
            splitClockRunning = false;
            warnedAboutLimit = false;
            monitorAfterReconnect = session != null ? session.CurrentMonitor : 0;

            ViewerSession old = session;
            DetachSession(old);
            try { if (old != null) old.Dispose(); } catch { }
            // A drop upload on the old session never finishes now; the queue goes on after the reconnect.
            dropActive = null;

            // The worker tries every 2 seconds, each attempt with a 3000 timeout, until this
            // deadline passes or the form starts closing, and then hands the result to
            // FinishReconnect.
            DateTime deadline = DateTime.UtcNow.AddMinutes(3);
            ShowReconnectOverlay(awaitingUpdateRestart ? "接続先を更新しています\n\n再接続を待っています…" : "つなぎ直しています…");
            var worker = new Thread(() =>
            {
                ViewerSession fresh = null;
                string lastError = "";
                while (DateTime.UtcNow < deadline && !closing)
                {
                    Thread.Sleep(2000);
                    if (closing) return;
                    var attempt = new ViewerSession();
                    try
                    {
                        attempt.Connect(target.Host, target.Port, target.Password, 3000);
                        fresh = attempt;
                        break;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex.Message;
                        try { attempt.Dispose(); } catch { }
                    }
                    // Whole seconds to the deadline, never below zero: 20 seconds into the
                    // 3-minute window it shows about 160.
                    int secondsLeft = (int)(deadline - DateTime.UtcNow).TotalSeconds;
                    if (secondsLeft < 0) secondsLeft = 0;
                    SetReconnectText(string.Format("接続先を更新しています\n\n再接続を待っています…（あと {0} 秒）", secondsLeft));
                }
                FinishReconnect(fresh, lastError);
            });
            worker.IsBackground = true;
            worker.Name = "rdv-reconnect";
            worker.Start();
        }

        /// <summary>
        /// Runs on the UI thread. A session that arrives while the form is closing is disposed.
        /// With no session, lastError is shown and the form closes. Otherwise the session is
        /// attached, the hook is installed again if it was before, the earlier monitor is requested
        /// with the saved quality, a keyframe is requested, modifiers are released and the drop
        /// queue resumes.
        /// </summary>
        private void FinishReconnect(ViewerSession fresh, string lastError)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || closing)
                    {
                        try { if (fresh != null) fresh.Dispose(); } catch { }
                        return;
                    }
                    if (fresh == null)
                    {
                        reconnecting = false;
                        awaitingUpdateRestart = false;
                        HideReconnectOverlay();
                        MessageBox.Show(this,
                            "更新後の接続先に再接続できませんでした。\n\n" + lastError + "\n\n相手のPCの状態を確認して、もう一度接続してください。",
                            "再接続できません", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Close();
                        return;
                    }
                    AttachSession(fresh);
                    reconnecting = false;
                    awaitingUpdateRestart = false;
                    HideReconnectOverlay();
                    if (hadHook)
                    {
                        hook.Install();
                        hookInstalled = true;
                    }
                    try { fresh.SendConfig(settings.Preset, monitorAfterReconnect); } catch { }
                    try { fresh.RequestKeyframe(); } catch { }
                    ReleaseAllModifiers();
                    PumpDropQueue();
                    Log.Write("接続先の更新後、再接続しました。");
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The label is created once, fills the client area and is brought in front of the view
        /// each time it is shown.
        /// </summary>
        private void ShowReconnectOverlay(string text)
        {
            if (reconnectLabel == null)
            {
                reconnectLabel = new Label();
                reconnectLabel.Dock = DockStyle.Fill;
                reconnectLabel.TextAlign = ContentAlignment.MiddleCenter;
                reconnectLabel.BackColor = Color.FromArgb(24, 26, 30);
                reconnectLabel.ForeColor = Color.White;
                reconnectLabel.Font = UiScale.Px(Font.FontFamily, 13f, FontStyle.Bold);
                Controls.Add(reconnectLabel);
            }
            reconnectLabel.Text = text;
            reconnectLabel.Visible = true;
            reconnectLabel.BringToFront();
        }

        private void SetReconnectText(string text)
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || closing || reconnectLabel == null) return;
                    reconnectLabel.Text = text;
                }));
            }
            catch (InvalidOperationException) { }
        }

        private void HideReconnectOverlay()
        {
            if (reconnectLabel != null) reconnectLabel.Visible = false;
        }

        private void OnMonitorChanged(object sender, EventArgs e)
        {
            if (suppressConfigEvents) return;
            int selected = monitorBox.SelectedIndex;
            // A selection outside the session's monitor list is ignored.
            if (selected < 0 || selected >= session.Monitors.Count) return;
            // Choosing one monitor while split is on turns split off, because split windows need
            // the whole desktop. The button's handler does it as the user's own switch-off.
            if (session.Monitors[selected].Index != -1 && splitButton != null && splitButton.Checked)
                splitButton.Checked = false;
            session.SendConfig((QualityPreset)qualityBox.SelectedIndex, session.Monitors[selected].Index);
        }

        /// <summary>
        /// Saves the preset at once and resends the config for the selected monitor, or for the
        /// session's current monitor when nothing valid is selected.
        /// </summary>
        private void OnQualityChanged(object sender, EventArgs e)
        {
            if (suppressConfigEvents) return;
            settings.Preset = (QualityPreset)qualityBox.SelectedIndex;
            settings.Save();
            int selected = monitorBox.SelectedIndex;
            int monitor = selected >= 0 && selected < session.Monitors.Count
                ? session.Monitors[selected].Index
                : session.CurrentMonitor;
            session.SendConfig(settings.Preset, monitor);
        }

        // Mono の WinForms には Control.DeviceDpi が無いので、画面の DPI を UiScale から求める
        private new int DeviceDpi { get { return (int)Math.Round(96 * UiScale.DpiScale); } }

        /// <summary>
        /// Created once, with a size that scales with DeviceDpi: at 144 dpi it is 840 by 51. Each
        /// call centres it 24 px from the top and restarts the 4-second timer that hides it.
        /// </summary>
        private void ShowFullScreenHint()
        {
            if (fullScreenHint == null)
            {
                fullScreenHint = new Label();
                fullScreenHint.AutoSize = false;
                fullScreenHint.Size = new Size(560 * DeviceDpi / 96, 34 * DeviceDpi / 96);
                fullScreenHint.TextAlign = ContentAlignment.MiddleCenter;
                fullScreenHint.BackColor = Color.FromArgb(24, 26, 30);
                fullScreenHint.ForeColor = Color.White;
                fullScreenHint.Font = UiScale.Px(Font.FontFamily, 10.5f, FontStyle.Bold);
                fullScreenHint.Text = "全画面表示です\u3000—\u3000戻すには Ctrl+Alt+Shift+F\u3000（画面の上端にマウスを当てるとメニューが出ます）";
                Controls.Add(fullScreenHint);
                fullScreenHintTimer = new System.Windows.Forms.Timer();
                fullScreenHintTimer.Interval = 4000;
                fullScreenHintTimer.Tick += (s, e) =>
                {
                    fullScreenHintTimer.Stop();
                    if (fullScreenHint != null) fullScreenHint.Visible = false;
                };
            }
            fullScreenHint.Location = new Point(Math.Max(0, (ClientSize.Width - fullScreenHint.Width) / 2), 24);
            fullScreenHint.Visible = true;
            fullScreenHint.BringToFront();
            fullScreenHintTimer.Stop();
            fullScreenHintTimer.Start();
        }

        /// <summary>
        /// Entering removes the border, sizes the window to the whole screen, undocks and hides the
        /// bands, and starts the reveal timer. Leaving reverses this: the saved bounds are set
        /// before the saved state, so a maximised window keeps its normal size, and the key rows
        /// come back only if keysRowOn is set.
        /// </summary>
        private void ToggleFullScreen()
        {
            fullScreen = !fullScreen;
            if (fullScreen)
            {
                // Bounds and state are saved before forcing Normal. A maximized window could not
                // take the screen bounds otherwise; its normal size is RestoreBounds.
                windowedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                windowedState = WindowState;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
                SetBandsFloating(true);
                toolbar.Visible = false;
                status.Visible = false;
                keysGrid.Visible = false;
                revealTimer.Start();
                ShowFullScreenHint();
            }
            else
            {
                revealTimer.Stop();
                SetBandsFloating(false);
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = windowedBounds;
                WindowState = windowedState;
                toolbar.Visible = true;
                status.Visible = true;
                keysGrid.Visible = keysRowOn;
                if (fullScreenHintTimer != null) fullScreenHintTimer.Stop();
                if (fullScreenHint != null) fullScreenHint.Visible = false;
            }
            fullScreenButton.Checked = fullScreen;
            view.Invalidate();
        }

        /// <summary>
        /// In full screen the floating bands only follow the width. Otherwise the band order is
        /// restored whenever the toolbar is undocked or the bands are no longer last in Controls,
        /// which happens once later controls such as the overlay labels are added.
        /// </summary>
        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            if (toolbar == null || status == null || view == null) return;
            if (fullScreen)
            {
                toolbar.Width = ClientSize.Width;
                status.Width = ClientSize.Width;
                status.Location = new Point(0, toolbar.Height);
                return;
            }
            if (toolbar.Dock != DockStyle.Top || !BandsAreBehind()) RestoreBandOrder();
        }

        /// <summary>
        /// True when the toolbar is the last control and the status strip the one before it.
        /// </summary>
        private bool BandsAreBehind()
        {
            return Controls.GetChildIndex(toolbar) == Controls.Count - 1
                && Controls.GetChildIndex(status) == Controls.Count - 2;
        }

        /// <summary>
        /// Moving status to the end and then the toolbar to the end leaves the toolbar last and
        /// status second to last. Top-docked controls later in the collection are docked first, so
        /// the toolbar sits at the very top with the status strip under it.
        /// </summary>
        private void RestoreBandOrder()
        {
            toolbar.Dock = DockStyle.Top;
            status.Dock = DockStyle.Top;
            Controls.SetChildIndex(status, Controls.Count - 1);
            Controls.SetChildIndex(toolbar, Controls.Count - 1);
            PerformLayout();
            view.Invalidate();
        }

        private void UpdateToolbarReveal()
        {
            UpdateToolbarReveal(PointToClient(Control.MousePosition));
        }

        /// <summary>
        /// Shows the bands when the pointer is within 3 px of the top, and keeps them while it
        /// stays within the band height plus 8. Example: with a 25-pixel toolbar and a 22-pixel
        /// status strip, they appear at y 3 or less and hide once y passes 55.
        /// </summary>
        private void UpdateToolbarReveal(Point clientPoint)
        {
            if (!fullScreen) return;
            int band = toolbar.Height + status.Height;
            bool show = clientPoint.Y <= 3 || (toolbar.Visible && clientPoint.Y <= band + 8);
            if (toolbar.Visible == show) return;
            toolbar.Visible = show;
            status.Visible = show;
            if (show)
            {
                toolbar.BringToFront();
                status.BringToFront();
            }
        }

        /// <summary>
        /// Undocked bands are placed by hand at the top, so they lie over the view instead of
        /// shrinking it.
        /// </summary>
        private void SetBandsFloating(bool floating)
        {
            toolbar.SuspendLayout();
            status.SuspendLayout();
            if (floating)
            {
                toolbar.Dock = DockStyle.None;
                status.Dock = DockStyle.None;
                toolbar.Width = ClientSize.Width;
                toolbar.Location = new Point(0, 0);
                status.Width = ClientSize.Width;
                status.Location = new Point(0, toolbar.Height);
            }
            else
            {
                RestoreBandOrder();
            }
            status.ResumeLayout();
            toolbar.ResumeLayout();
        }

        /// <summary>
        /// Only one transfer window exists at a time; a second click brings the open one to the
        /// front.
        /// </summary>
        private void OpenTransferWindow()
        {
            if (!session.RemoteAllowsFiles)
            {
                MessageBox.Show(this, "接続先でファイル転送が無効になっています。", "ファイル転送", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            if (transferWindow == null || transferWindow.IsDisposed)
            {
                transferWindow = new FileTransferForm(session);
                transferWindow.Show(this);
                return;
            }
            transferWindow.BringToFront();
        }

        /// <summary>
        /// Decision for the split trial with no side effects: Pro always continues, at or past the
        /// limit it stops, and otherwise it warns once when the time left is at most
        /// FreeSplitMonitorWarning.
        /// </summary>
        internal static LimitVerdict SplitVerdict(bool isPro, TimeSpan elapsed, bool alreadyWarned)
        {
            if (isPro) return LimitVerdict.Continue;
            if (elapsed >= License.FreeSplitMonitorLimit) return LimitVerdict.Stop;
            if (!alreadyWarned && License.FreeSplitMonitorLimit - elapsed <= License.FreeSplitMonitorWarning) return LimitVerdict.WarnSoon;
            return LimitVerdict.Continue;
        }

        /// <summary>
        /// The same decision for the connection limit, with a fixed 5-minute warning. With a limit
        /// L and no warning yet, an elapsed time of L minus 4 minutes gives WarnSoon, and an
        /// elapsed time of L gives Stop.
        /// </summary>
        internal static LimitVerdict SessionVerdict(bool isPro, TimeSpan elapsed, bool alreadyWarned)
        {
            if (isPro) return LimitVerdict.Continue;
            if (elapsed >= License.FreeSessionLimit) return LimitVerdict.Stop;
            if (!alreadyWarned && License.FreeSessionLimit - elapsed <= TimeSpan.FromMinutes(5)) return LimitVerdict.WarnSoon;
            return LimitVerdict.Continue;
        }

        internal TimeSpan SplitUsedForTest
        {
            get { return splitUsed; }
        }

        internal bool SplitClockKeptForTest
        {
            get { return splitUsed > TimeSpan.Zero; }
        }

        /// <summary>
        /// Includes the running stretch only while the clock runs.
        /// </summary>
        private TimeSpan SplitElapsed
        {
            get
            {
                if (!splitClockRunning) return splitUsed;
                return splitUsed + (DateTime.UtcNow - splitOnSinceUtc);
            }
        }

        /// <summary>
        /// Pushes the used time one second past the limit and runs one stats tick, so the next
        /// check switches split off.
        /// </summary>
        internal void ExpireSplitTrialForTest()
        {
            splitUsed = License.FreeSplitMonitorLimit + TimeSpan.FromSeconds(1);
            splitClockRunning = false;
            UpdateStats();
        }

        /// <summary>
        /// Called on every stats tick. It acts only for a free plan with split on and the trial not
        /// yet spent. A warning is shown once. At the limit split is switched off quietly, the
        /// trial is marked spent for this connection so the button refuses it, and the stored
        /// preference is cleared so split does not come back on.
        /// </summary>
        private void EnforceSplitLimit()
        {
            if (closing || reconnecting) return;
            if (Licensing.IsPro || splitTrialUsedUp) return;
            if (splitButton == null || !splitButton.Checked) return;

            LimitVerdict verdict = SplitVerdict(false, SplitElapsed, warnedAboutSplit);
            if (verdict == LimitVerdict.Continue) return;
            if (verdict == LimitVerdict.WarnSoon)
            {
                warnedAboutSplit = true;
                ShowLocalHint(string.Format("あと{0}分で、モニタ別ウィンドウが1枚に戻ります（無料版）", (int)License.FreeSplitMonitorWarning.TotalMinutes));
                return;
            }
            splitTrialUsedUp = true;
            suppressConfigEvents = true;
            splitButton.Checked = false;
            suppressConfigEvents = false;
            ApplySplit(false);
            settings.SplitMonitors = false;
            settingsNeedSaving = true;
            SaveSettingsIfNeeded();
            ShowLocalHint(string.Format("モニタ別ウィンドウは、無料版では{0}分までです。つなぎ直すと、また{0}分お使いいただけます（Pro版なら時間の制限はありません）。", (int)License.FreeSplitMonitorLimit.TotalMinutes));
        }

        /// <summary>
        /// At the limit the timer is stopped while the dialog is open, because the dialog's message
        /// loop still delivers timer ticks and would ask again. Yes reconnects with fresh counters;
        /// No sets closing and closes. Before the limit, the title shows a one-time warning.
        /// </summary>
        private void EnforceSessionLimit()
        {
            if (closing || reconnecting) return;
            LimitVerdict verdict = SessionVerdict(Licensing.IsPro, DateTime.UtcNow - sessionStartUtc, warnedAboutLimit);
            if (verdict == LimitVerdict.Continue) return;
            if (verdict == LimitVerdict.Stop)
            {
                statsTimer.Stop();
                DialogResult answer = MessageBox.Show(this,
                    string.Format("無料版のため、1回の接続は{0}分までです。\n\n［はい］で今すぐつなぎ直します（何度でもつなぎ直せます）。\n業務でお使いなら、時間無制限の Pro 版（買い切り）をご検討ください。", (int)License.FreeSessionLimit.TotalMinutes),
                    "無料版の時間制限", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
                statsTimer.Start();
                if (answer == DialogResult.Yes)
                {
                    BeginReconnect();
                    return;
                }
                closing = true;
                Close();
                return;
            }
            warnedAboutLimit = true;
            Text = "リモート: " + session.RemoteMachine + "  — まもなく無料版の時間制限に達します";
        }

        /// <summary>
        /// Limits are checked first, because they may close the form or start a reconnect; after
        /// that nothing more runs while closing or reconnecting. The hint expiry test subtracts
        /// tick counts, so it keeps working when Environment.TickCount wraps around.
        /// </summary>
        private void UpdateStats()
        {
            EnforceSessionLimit();
            EnforceSplitLimit();
            if (closing) return;
            if (reconnecting) return;

            if (hintExpiresTick != 0 && Environment.TickCount - hintExpiresTick > 0)
            {
                hintExpiresTick = 0;
                hintLabel.Text = "";
                hintLabel.BackColor = Color.Transparent;
                hintLabel.Visible = false;
            }

            string quality = qualityBox.SelectedIndex >= 0 ? qualityBox.Items[qualityBox.SelectedIndex].ToString() : "";
            string plan;
            if (Licensing.IsPro)
            {
                plan = "Pro";
            }
            else
            {
                // Remaining free time as minutes:seconds, never below zero: 12 minutes 5 seconds
                // left shows 12:05.
                TimeSpan left = License.FreeSessionLimit - (DateTime.UtcNow - sessionStartUtc);
                if (left < TimeSpan.Zero) left = TimeSpan.Zero;
                plan = string.Format("無料版 残り {0}:{1:00}", (int)left.TotalMinutes, left.Seconds);
            }
            statsLabel.Text = string.Format("{0} fps   {1:F0} kbps   RTT {2} ms   {3}   キー透過 {4}   {5}   {6}",
                session.Fps, session.KbpsIn, session.RttMs, quality,
                captureKeys ? "ON" : "OFF",
                session.PasswordProtected ? "暗号化+パスワード認証" : "暗号化",
                plan);

            // A change in the sequence number arms ClipReadTries re-reads, and each unchanged tick
            // uses one. Example: another program holds the clipboard and the text reads empty, so
            // reads repeat on the following ticks, six reads in all over about 3 seconds, and the
            // last one logs.
            if (!syncClipboard || !session.RemoteAllowsClipboard) return;
            try
            {
                uint seq = GetClipboardSequenceNumber();
                bool changed = seq != lastClipboardSeq;
                if (changed)
                {
                    lastClipboardSeq = seq;
                    clipReadTriesLeft = ClipReadTries;
                }
                else if (clipReadTriesLeft > 0)
                {
                    clipReadTriesLeft--;
                }
                if (!changed && clipReadTriesLeft <= 0) return;

                // A clipboard written by this program itself ends the retries without sending
                // anything.
                int ownerPid = ClipboardMonitor.ClipboardOwnerPidNow();
                if (ownerPid != 0 && ClipboardMonitor.WrittenByOurOwnApp(ownerPid))
                {
                    clipReadTriesLeft = 0;
                }
                else if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    if (string.IsNullOrEmpty(text))
                    {
                        if (clipReadTriesLeft <= 1)
                            Log.Write("手元のコピーを読み切れませんでした（他のソフトが掴んでいます）。空は送りません");
                    }
                    else
                    {
                        clipReadTriesLeft = 0;
                        // Text longer than 1048576 characters is read but not sent, and the
                        // retries still stop.
                        if (text.Length <= 1024 * 1024)
                        {
                            lastClipboardSent = text;
                            lastClipboardImageId = "";
                            session.SendClipboard(text);
                        }
                    }
                }
                else
                {
                    // Not text: the image, if there is one, is sent only when its id differs from
                    // the last one sent or received.
                    clipReadTriesLeft = 0;
                    byte[] png = ClipboardMonitor.ReadClipboardImage();
                    if (png != null)
                    {
                        string id = ClipboardMonitor.IdOf(png);
                        if (id != lastClipboardImageId)
                        {
                            lastClipboardImageId = id;
                            lastClipboardSent = "";
                            session.SendClipboardImage(png);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Results of SplitVerdict and SessionVerdict, which the two Enforce methods act on.
        /// </summary>
        internal enum LimitVerdict
        {
            Continue,
            WarnSoon,
            Stop,
        }
    }
}
