/*
 * Runs the main window of a remote-control tool: it opens viewer connections to other PCs and
 * shares this PC either through its own HostListener or by deferring to an installed Windows
 * service. It also manages privilege mode, the firewall rule, self-update, the license and a log
 * view. Whether a service is installed decides most paths. Settings and the license reach the
 * service through its shared folder and elevated child processes, and service state comes back
 * through status queries and files. Most settings edits are saved to services.Settings as soon as
 * they are made. A one-second timer drives the session rows, the status bar, port release and
 * update stand-aside, and callbacks from other threads are posted with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ClearRemote
{
    // メイン画面：相手のPCの操作・このPCの公開・更新・ログの4タブと、下部の状態バー。
    // 画面に収まらないときは、タブと状態バーを上へ詰めて窓を縮める。
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Values of stateClickAction. RefreshState picks one on every refresh and the status
        /// label's Click handler runs the matching repair. A click therefore does something only
        /// while the label shows a clickable warning: pushing settings to the service, or
        /// recovering an unreadable password.
        /// </summary>
        private const int StateClickNone = 0;
        private const int StateClickPush = 1;
        private const int StateClickRecoverPassword = 2;
        /// <summary>
        /// Starting target of the bottom-bar link held in linkTarget. RefreshLicense, called from
        /// OnShown, switches linkTarget to SiteUrl and relabels the link, so once the form is
        /// shown, clicks open SiteUrl.
        /// </summary>
        public const string PurchaseUrl = "https://rentevio.jp/clearremote/#pricing";
        public const string SiteUrl = "https://rentevio.jp/clearremote/";
        /// <summary>
        /// Also used as the firewall rule name, the Run registry value name and the tray and
        /// balloon titles. The rule and the Run value are looked up by this exact name, so changing
        /// it leaves earlier ones unmatched.
        /// </summary>
        private const string AppName = "ClearRemote";

        /// <summary>
        /// One ToolTip component serves every control; RefreshLicense and RefreshPrivilegeState
        /// call SetToolTip again to replace texts as the state changes.
        /// </summary>
        private readonly ToolTip toolTips = new ToolTip();
        private string linkTarget = PurchaseUrl;  // リンクが指す先

        /// <summary>
        /// Used by RestoreWindow after Activate and BringToFront; its return value is ignored and
        /// any exception from the call is swallowed there.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Shared with the rest of the program: Settings is read and saved from nearly every
        /// handler here, and the constructor hooks its session and clipboard callbacks to this
        /// form.
        /// </summary>
        private readonly HostServices services;
        /// <summary>
        /// The window's own listener. Whenever ServiceControl reports an installed service, the
        /// methods below keep it stopped and let the service listen instead.
        /// </summary>
        private readonly HostListener listener;
        /// <summary>
        /// Created in OnShown, so it is null until the form is first shown; both remote clipboard
        /// callbacks return early while it is null.
        /// </summary>
        private ClipboardMonitor clipboard;
        private NotifyIcon tray;
        /// <summary>
        /// activeIcon is idleIcon with a green dot added; RefreshSessions shows it while any
        /// connection exists, whether window, browser or service-held.
        /// </summary>
        private Icon idleIcon, activeIcon;

        private ComboBox hostBox;
        private TextBox passwordBox, myPasswordBox, webPasswordBox;
        private NumericUpDown portBox, myPortBox;
        private Button connectButton;
        private ListBox addressList;
        private Label firewallStateLabel;
        private Label stateLabel, licenseLabel;
        private TabControl tabs;
        private Panel statusPanel;
        private Label browserHintLabel, appHintLabel;
        private Button registerLicenseButton;  // 下部バー右（ライセンス登録）
        private LinkLabel purchaseLink;        // 下部バー右（購入／更新情報へのリンク）
        private ListView sessionList;
        private TextBox logBox;
        private CheckBox autoStartCheck, allowInputCheck, allowClipboardCheck, allowFilesCheck;
        private ToggleSwitch acceptCheck;
        private Button disconnectButton;
        private TextBox updateFolderBox;
        private CheckBox autoUpdateCheck;
        private Label updateStatusLabel, updateArrangementLabel;
        private Label privilegeLabel, privilegeNote;
        private Label hostHint;

        /// <summary>
        /// reallyExit decides how OnFormClosing behaves: while it is false, a user close only hides
        /// the form to the tray. Every path here that must really end the program (tray Exit,
        /// updates, the elevated restart) sets it before calling Close. toldAboutTray limits the
        /// tray balloon to the first hide.
        /// </summary>
        private bool reallyExit, toldAboutTray;
        // 画面に収めるための、設計時の寸法
        private int designTabsHeight, designStatusTop, designHeight;
        /// <summary>
        /// designCaptured makes FitWindowToScreen record the design sizes only once, so later fits
        /// start from the full layout. fitPending marks a fit that was skipped while the window was
        /// not in Normal state; OnResize retries it.
        /// </summary>
        private bool designCaptured, fitPending;

        /// <summary>
        /// Counts RefreshState calls. RefreshServiceSettingsFreshness queries the service's copy of
        /// the settings only when this reaches 10, then resets it to 0, so most refreshes skip that
        /// query.
        /// </summary>
        private int staleCheckTick;
        /// <summary>
        /// serviceSettingsStale holds the last answer of that query and drives the red, clickable
        /// status. toldAboutStaleSettings keeps the prompt from repeating until the staleness
        /// clears or a settings change nudges the check.
        /// </summary>
        private bool serviceSettingsStale, toldAboutStaleSettings;
        /// <summary>
        /// Counts stale-settings prompts shown since the form was created; after three, only the
        /// status bar reports the problem.
        /// </summary>
        private int staleDialogsShown;
        /// <summary>
        /// Set by RefreshState and read by the status label's Click handler; it holds one of the
        /// StateClick constants.
        /// </summary>
        private int stateClickAction;
        /// <summary>
        /// Update timer: its first tick comes after 25 s, then every 30 minutes. RunUpdateCheck may
        /// shorten the next wait to 3 minutes, and the tick after that sets it back to 30.
        /// </summary>
        private System.Windows.Forms.Timer updateTimer;
        /// <summary>
        /// Set once StandAsideForUpdate has started closing the form, so the one-second timer
        /// doesn't schedule a second close.
        /// </summary>
        private bool standingAside;
        /// <summary>
        /// pendingRemoteImage holds only the latest image from the remote side, and
        /// remoteImageQueued says a UI-thread apply is already posted. Both are touched only under
        /// remoteImageGate because the callbacks arrive on other threads.
        /// </summary>
        private byte[] pendingRemoteImage;
        private bool remoteImageQueued;
        private readonly object remoteImageGate = new object();

        // 他社のセキュリティソフトの検出は重いため、1回だけ調べて覚えておく。
        private string[] otherFirewalls;
        /// <summary>
        /// Filled by OtherFirewalls together with the cached list. False means the check couldn't
        /// run; when nothing was found, OtherFirewallNotice then adds a general caution instead of
        /// staying silent.
        /// </summary>
        private bool otherFirewallsCouldCheck;
        /// <summary>
        /// Cached the same way: null means not yet checked, and any result, an empty one included,
        /// is kept for the form's lifetime.
        /// </summary>
        private string[] otherAntiVirus;

        /// <summary>
        /// Builds the UI from services.Settings, then hooks the session and clipboard callbacks.
        /// Subscribing after BuildUi means the controls those callbacks touch already exist.
        /// </summary>
        public MainForm(HostServices services)
        {
            this.services = services;
            listener = new HostListener(services);

            Text = AppInfo.Display;
            // Design size in 96-dpi pixels. FitWindowToScreen may later shrink the height when the
            // screen's working area is too short.
            ClientSize = new Size(720, 830);
            // 画面に収まらないときの縮小は FitWindowToScreen が行うため、最小・最大サイズは指定しない。
            StartPosition = FormStartPosition.CenterScreen;
            // A fixed border and no maximize button leave FitWindowToScreen as the only code that
            // changes the window's height.
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Font = Theme.Ui(9f);
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;

            BuildUi();
            services.SessionsChanged += OnSessionsChanged;
            services.ApplyClipboardText = ApplyClipboardFromRemote;
            services.ApplyClipboardImage = ApplyClipboardImageFromRemote;
        }

        private static Label Caption(string text, int x, int y, int w)
        {
            return Theme.Caption(text, x, y, w);
        }

        /// <summary>
        /// Creates every control at fixed 96-dpi coordinates. Controls that later methods update
        /// are kept in fields; the rest stay as locals captured by event closures. All pages are
        /// filled before the form is scaled, themed and given its tray icon at the end.
        /// </summary>
        private void BuildUi()
        {
            AppSettings settings = services.Settings;

            tabs = new TabControl();
            tabs.Location = new Point(10, 10);
            // This height, and the status bar's top at 756, are what FitWindowToScreen records as
            // the design layout; shrinking moves both by the same amount.
            tabs.Size = new Size(700, 736);
            tabs.Padding = new Point(14, 5);
            TabPage connectPage = new TabPage("　相手のPCを操作する　");
            connectPage.AutoScroll = true;
            TabPage servePage = new TabPage("　このPCを公開する　");
            servePage.AutoScroll = true;
            TabPage updatePage = new TabPage("　更新　");
            TabPage logPage = new TabPage("　ログ　");
            tabs.TabPages.AddRange(new TabPage[] { connectPage, servePage, updatePage, logPage });

            // ---- 「相手のPCを操作する」---------------------------------
            hostBox = new ComboBox();
            hostBox.DropDownStyle = ComboBoxStyle.DropDown;
            hostBox.Location = new Point(86, 25);
            hostBox.Size = new Size(190, 26);
            hostBox.Font = Theme.Ui(12f);
            hostBox.FormattingEnabled = true;
            // Shows a profile as its Host in the box, while the history menu below uses the
            // profile's ToString for its item texts.
            hostBox.Format += delegate(object sender, ListControlConvertEventArgs e)
            {
                ConnectionProfile p = e.ListItem as ConnectionProfile;
                if (p != null) { e.Value = p.Host; }
            };
            // Both selection events lead to OnProfileSelected: SelectionChangeCommitted when the
            // user picks from the list, and SelectedIndexChanged for changes made while the list
            // is closed.
            hostBox.SelectionChangeCommitted += OnProfileSelected;
            hostBox.SelectedIndexChanged += delegate(object sender, EventArgs e)
            {
                // ドロップダウンを開いているあいだは入力中なので触らない
                if (!hostBox.DroppedDown) { OnProfileSelected(hostBox, EventArgs.Empty); }
            };

            hostHint = new Label();
            hostHint.Location = new Point(86, 53);
            hostHint.Size = new Size(340, 16);
            hostHint.ForeColor = Theme.Muted;
            hostHint.Text = "IPアドレスのほか、コンピュータ名でも接続できます（例: Office-PC）";

            portBox = new NumericUpDown();
            // Minimum and Maximum are set before Value because NumericUpDown throws when Value
            // falls outside them; the stored port must therefore lie in 1–65535.
            portBox.Minimum = 1; portBox.Maximum = 65535; portBox.Value = settings.Port;
            portBox.Location = new Point(338, 25); portBox.Size = new Size(80, 26);
            portBox.Font = Theme.Ui(12f);

            passwordBox = new TextBox();
            // Password for the outgoing connection only. StartConnect passes it to the session
            // and, after a successful connect, stores it in the history profile.
            passwordBox.UseSystemPasswordChar = true;
            passwordBox.Location = new Point(544, 26); passwordBox.Size = new Size(130, 24);

            connectButton = new Button();
            connectButton.Text = "接　続";
            connectButton.Location = new Point(86, 74);
            connectButton.Size = new Size(120, 34);
            connectButton.Font = Theme.Ui(10f, FontStyle.Bold);
            connectButton.Click += delegate(object sender, EventArgs e) { StartConnect(); };

            // 履歴の削除（ドロップダウンの「×」は入力欄を余所見で消しやすいので、別の場所に置く）
            ContextMenuStrip historyMenu = new ContextMenuStrip();
            ToolStripMenuItem pasteItem = new ToolStripMenuItem("貼り付け");
            // Inserts the trimmed clipboard text at the caret, replacing any selected part of the
            // box; with no text on the clipboard nothing happens.
            pasteItem.Click += delegate(object sender, EventArgs e)
            {
                if (System.Windows.Forms.Clipboard.ContainsText())
                {
                    hostBox.SelectedText = System.Windows.Forms.Clipboard.GetText().Trim();
                }
            };
            ToolStripMenuItem forgetOneItem = new ToolStripMenuItem("履歴から削除");
            ToolStripMenuItem forgetAllItem = new ToolStripMenuItem("履歴をすべて消去");
            // Does nothing when the history is already empty. Otherwise it asks, clears and saves,
            // and empties the box so that RefreshProfiles keeps it empty instead of restoring an
            // old entry.
            forgetAllItem.Click += delegate(object sender, EventArgs e)
            {
                if (services.Settings.Profiles.Count == 0) { return; }
                if (MessageBox.Show(this, "最近の接続先をすべて消します。よろしいですか？",
                    "履歴", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) { return; }
                services.Settings.Profiles.Clear();
                services.Settings.Save();
                hostBox.Text = "";
                RefreshProfiles();
            };
            // 1件ずつの削除は、メニューを開くたびに作り直す
            historyMenu.Opening += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                // The per-profile submenu is rebuilt at each opening, so it always matches the
                // history as it stands, including entries added by recent connections.
                forgetOneItem.DropDownItems.Clear();
                foreach (ConnectionProfile p in services.Settings.Profiles)
                {
                    // Copied into a fresh local so each item's click handler removes the profile
                    // it was built for.
                    ConnectionProfile target = p;
                    ToolStripMenuItem one = new ToolStripMenuItem(target.ToString());
                    one.Click += delegate(object s, EventArgs args) { ForgetProfile(target); };
                    forgetOneItem.DropDownItems.Add(one);
                }
                // With no history, both removal items are greyed out rather than hidden.
                forgetOneItem.Enabled = forgetOneItem.DropDownItems.Count > 0;
                forgetAllItem.Enabled = services.Settings.Profiles.Count > 0;
            };
            historyMenu.Items.Add(pasteItem);
            historyMenu.Items.Add(new ToolStripSeparator());
            historyMenu.Items.Add(forgetOneItem);
            historyMenu.Items.Add(forgetAllItem);
            hostBox.ContextMenuStrip = historyMenu;

            Button historyButton = new Button();
            historyButton.Text = "履歴の整理…";
            historyButton.Location = new Point(560, 77);
            historyButton.Size = new Size(116, 28);
            historyButton.Click += delegate(object sender, EventArgs e)
            {
                // Opens the same menu as the box's right-click, anchored just below the button.
                historyMenu.Show(historyButton, new Point(0, historyButton.Height));
            };

            toolTips.SetToolTip(historyButton, "最近の接続先を選んで消せます。");
            toolTips.SetToolTip(hostBox, "▼を開くと最近の接続先が出ます。選ぶとポート・パスワードも入ります。\n履歴の削除は右の［履歴の整理…］か、この欄の右クリックから。");

            Card howCard = new Card("使い方", 16, 126, 660, 206);
            Label howText = new Label();
            howText.Location = new Point(14, 34); howText.AutoSize = true; howText.MaximumSize = new Size(630, 0);
            howText.Text =
                "1.  相手のPCでも ClearRemote を起動してもらいます（起動するだけで待ち受けが始まります）\n" +
                "2.  相手の画面に出ている「このPCのアドレス」を教えてもらい、上に入力します\n" +
                "　　 （IPアドレスのほか、Office-PC のようなコンピュータ名でも接続できます）\n" +
                "3.  ［接　続］を押します\n" +
                "\n" +
                "つながらないときは、相手側で［ファイアウォールに登録］を1回押してもらってください。\n" +
                "\n" +
                "◆ 相手側では［このPCを公開する］→［起動］で［最高権限］か［管理者権限］を選んでおいてください。\n" +
                "　  済ませておかないと、管理者権限で動くアプリ（業務システムやタスクマネージャ）が開いた時点で\n" +
                "　  遠隔操作が全部効かなくなります。設定は1回きり・ボタン2つで、PCの再起動は要りません。";
            howCard.Controls.Add(howText);

            Card keyCard = new Card("操作中のキー", 16, 344, 660, 112);
            Label keyText = new Label();
            keyText.Location = new Point(14, 34); keyText.AutoSize = true; keyText.MaximumSize = new Size(630, 0);
            keyText.Text = "ESC・Tab・矢印・Alt+Tab・Windowsキーは、すべて相手のPCに送られます。ESC では切断しません。\n" +
                           "\n" +
                           ViewerChord.Help;
            keyCard.Controls.Add(keyText);

            Card fileCard = new Card("ファイルの受け渡し", 16, 468, 660, 124);
            Label fileText = new Label();
            fileText.Location = new Point(14, 32); fileText.AutoSize = true; fileText.MaximumSize = new Size(630, 0);
            fileText.Text =
                "■ 手元 → 相手（送る）　　相手の画面が映っているウィンドウに、ファイルをドラッグ＆ドロップ\n" +
                "　　置き場所は相手の C:\\Users\\Public\\Downloads です（［ファイル転送］でフォルダを開いていればそちらへ）\n" +
                "■ 相手 → 手元（受け取る）相手の画面で Ctrl+C、手元の好きなフォルダで Ctrl+V\n" +
                "　　［ファイル転送］の一覧からドラッグしても取り出せます（1回目で受信、2回目で置く）\n" +
                "※ 手元でコピーして相手で貼り付ける、はできません。その向きはドラッグ＆ドロップです。";
            fileCard.Controls.Add(fileText);

            connectPage.Controls.AddRange(new Control[] {
                Caption("接続先", 16, 26, 66), hostBox, hostHint,
                Caption("ポート", 290, 26, 44), portBox,
                Caption("パスワード（任意）", 430, 26, 110), passwordBox,
                connectButton, historyButton,
                howCard, keyCard, fileCard
            });

            // ---- 「このPCを公開する」（待ち受け設定・操作を許す範囲・起動） ----
            Card hintCard = new Card("このPCに接続してもらう方法", 444, 118, 236, 168);
            // appHintLabel's text comes from RefreshState, which fills in the selected address and
            // the port being shown.
            appHintLabel = new Label();
            appHintLabel.Location = new Point(14, 30); appHintLabel.AutoSize = true; appHintLabel.MaximumSize = new Size(208, 0);
            // Created here so RefreshState can write to it, but placed in the browser card further
            // down.
            browserHintLabel = new Label();
            Label firewallHintLabel = new Label();
            firewallHintLabel.AutoSize = true; firewallHintLabel.MaximumSize = new Size(208, 0);
            firewallHintLabel.Margin = new Padding(0, 8, 0, 0);
            firewallHintLabel.ForeColor = Theme.Muted;
            firewallHintLabel.Text = "つながらないときは、左の［ファイアウォールに登録］を1回押してください。";
            // A top-down flow places the firewall hint directly under the app hint, whatever
            // height the app hint wraps to.
            FlowLayoutPanel hintsPanel = new FlowLayoutPanel();
            hintsPanel.Location = new Point(14, 28); hintsPanel.Size = new Size(212, 132);
            hintsPanel.FlowDirection = FlowDirection.TopDown; hintsPanel.WrapContents = false;
            hintsPanel.AutoScroll = false; hintsPanel.Padding = new Padding(0);
            appHintLabel.Margin = new Padding(0);
            hintsPanel.Controls.AddRange(new Control[] { appHintLabel, firewallHintLabel });
            hintCard.Controls.Add(hintsPanel);

            Card addrCard = new Card("このPCのアドレス（接続する人に伝えてください）", 14, 118, 420, 168);
            // Holds LocalAddress items from RefreshAddresses; changing the selection re-runs
            // RefreshState so the connection hints show the chosen address.
            addressList = new ListBox();
            addressList.Location = new Point(12, 34); addressList.Size = new Size(396, 70);
            addressList.Font = Theme.Mono(11f);
            // 選んだアドレスを案内文に反映する
            addressList.SelectedIndexChanged += delegate(object sender, EventArgs e) { RefreshState(); };
            Button copyAddress = new Button();
            copyAddress.Text = "アドレスをコピー";
            copyAddress.Location = new Point(12, 110); copyAddress.Size = new Size(116, 28);
            // Copies "address:port" using the saved listening port, not an unapplied value in
            // myPortBox. Clipboard errors are swallowed, and nothing is copied when no address is
            // selected.
            copyAddress.Click += delegate(object sender, EventArgs e)
            {
                if (addressList.SelectedItem == null) { return; }
                LocalAddress a = addressList.SelectedItem as LocalAddress;
                try { System.Windows.Forms.Clipboard.SetText(a.Address + ":" + services.Settings.Port); } catch { }
            };
            Button refreshAddresses = new Button();
            refreshAddresses.Text = "再取得";
            refreshAddresses.Location = new Point(134, 110); refreshAddresses.Size = new Size(66, 28);
            refreshAddresses.Click += delegate(object sender, EventArgs e) { RefreshAddresses(); };
            Button firewall = new Button();
            firewall.Text = "ファイアウォールに登録";
            firewall.Location = new Point(206, 110); firewall.Size = new Size(150, 28);
            firewall.Click += delegate(object sender, EventArgs e) { RegisterFirewall(); };
            // Filled by RefreshFirewallState at startup and after each registration, not by the
            // one-second timer.
            firewallStateLabel = new Label();
            firewallStateLabel.Location = new Point(12, 142); firewallStateLabel.Size = new Size(396, 18);
            firewallStateLabel.ForeColor = Theme.Muted;
            firewallStateLabel.Text = "";
            addrCard.Controls.AddRange(new Control[] { addressList, copyAddress, refreshAddresses, firewall, firewallStateLabel });

            Card listenCard = new Card("待ち受け設定", 14, 10, 666, 100);
            myPortBox = new NumericUpDown();
            // myPortBox is the listening port and portBox the port of the PC to connect to. Both
            // start from settings.Port, but only myPortBox, through its apply button, changes the
            // setting.
            myPortBox.Minimum = 1; myPortBox.Maximum = 65535; myPortBox.Value = settings.Port;
            myPortBox.Location = new Point(62, 66); myPortBox.Size = new Size(70, 24);
            Button applyPort = new Button();
            applyPort.Text = "ポートを適用";
            applyPort.Location = new Point(140, 65); applyPort.Size = new Size(88, 26);
            // Saves the port. If a service owns listening, it nudges the service check; otherwise,
            // if connections are accepted, it starts the window listener on the new port. With
            // accepting off, nothing is opened now.
            applyPort.Click += delegate(object sender, EventArgs e)
            {
                services.Settings.Port = (int)myPortBox.Value;
                services.Settings.Save();
                if (ServiceOwnsTheListener())
                {
                    NudgeServiceSettingsCheck();  // サービスがポートを開き直す
                }
                else if (services.Settings.AcceptConnections)
                {
                    listener.Start(services.Settings.Port);   // 受け付けていないときは、スイッチを入れたときに新しいポートで開く
                }
                RefreshState();
            };
            myPasswordBox = new TextBox();
            myPasswordBox.Location = new Point(342, 66); myPasswordBox.Size = new Size(162, 24);
            myPasswordBox.Text = settings.Password;
            myPasswordBox.UseSystemPasswordChar = true;
            // Every keystroke stores and saves the password. The service is nudged on Leave
            // instead, so the stale-settings prompt doesn't appear in the middle of typing.
            myPasswordBox.TextChanged += delegate(object sender, EventArgs e)
            {
                services.Settings.SetPassword(myPasswordBox.Text);
                services.Settings.Save();
                RefreshState();
            };
            Button generatePasswordButton = new Button();
            generatePasswordButton.Text = "生成";
            generatePasswordButton.Location = new Point(512, 66); generatePasswordButton.Size = new Size(66, 24);
            // Reveals the box's text before filling it. Setting Text raises TextChanged, so the
            // generated 10-character password is saved just like a typed one.
            generatePasswordButton.Click += delegate(object sender, EventArgs e)
            {
                myPasswordBox.UseSystemPasswordChar = false;
                myPasswordBox.Text = Crypto.GeneratePassword(10);
            };
            Button showPasswordButton = new Button();
            showPasswordButton.Text = "表示";
            showPasswordButton.Location = new Point(586, 66); showPasswordButton.Size = new Size(66, 24);
            showPasswordButton.Click += delegate(object sender, EventArgs e)
            {
                myPasswordBox.UseSystemPasswordChar = !myPasswordBox.UseSystemPasswordChar;
            };
            Label lanNote = new Label();
            lanNote.Location = new Point(452, 38); lanNote.AutoSize = true; lanNote.MaximumSize = new Size(200, 0);
            lanNote.ForeColor = Theme.Muted;
            lanNote.Text = "社内LAN・VPN からのみ受け付けます";
            // 待ち受けの入口。緑のときは待ち受け中、赤のときはこのPCへ誰も来られない
            acceptCheck = new ToggleSwitch();
            acceptCheck.Location = new Point(14, 32);
            acceptCheck.Size = new Size(214, 26);
            acceptCheck.Font = UiScale.Px(new Font(Font.FontFamily, Font.SizeInPoints + 0.5f, FontStyle.Bold));
            // The initial state is set before the CheckedChanged handler is attached, so loading
            // the setting doesn't run the handler.
            acceptCheck.SetCheckedQuietly(settings.AcceptConnections);
            // Order of steps: update the setting, start or stop listening (ApplyAcceptConnections
            // also saves and refreshes the status), nudge the service check, then save.
            acceptCheck.CheckedChanged += delegate(object sender, EventArgs e)
            {
                bool accept = acceptCheck.Checked;
                services.Settings.AcceptConnections = accept;
                ApplyAcceptConnections(accept);
                NudgeServiceSettingsCheck();
                services.Settings.Save();
            };
            toolTips.SetToolTip(acceptCheck, "赤（接続拒否）にすると待ち受けをやめ、このPCには誰も接続できなくなります。\nこちらから相手を操作することは、赤のままでもできます。");
            listenCard.Controls.AddRange(new Control[] {
                acceptCheck,
                Caption("ポート", 14, 66, 44), myPortBox, applyPort,
                Caption("パスワード", 268, 66, 70), myPasswordBox, generatePasswordButton, showPasswordButton, lanNote
            });
            toolTips.SetToolTip(applyPort, "ポート番号を変えたときだけ押してください。押すと待ち受けを開き直します。");
            toolTips.SetToolTip(myPasswordBox, "入力するとすぐに反映されます。［ポートを適用］を押す必要はありません。空欄のままでも接続できますが、通信は常に暗号化されます。");
            toolTips.SetToolTip(lanNote, "インターネット側からは入れません。\n" +
                "接続元のIPアドレスが社内LANやVPNの範囲（10.x / 172.16-31.x / 192.168.x / 100.64-127.x）のときだけ受け付けます。" +
                "インターネット側のアドレスからの接続は、パスワードが合っていても拒否します。" +
                "外出先など、離れた場所からこのPCを操作したいときは、VPNで社内に入ってから接続してください。");

            Card permCard = new Card("接続してきた相手に許可する操作", 14, 294, 326, 132);
            // Each permission toggle only updates its setting and nudges the service check;
            // MakeToggle saves after every change.
            allowInputCheck = MakeToggle("マウス／キーボードでの操作", 14, 34, 392, settings.AllowInput,
                delegate(bool v) { services.Settings.AllowInput = v; NudgeServiceSettingsCheck(); });
            allowClipboardCheck = MakeToggle("クリップボードの共有", 14, 58, 392, settings.AllowClipboard,
                delegate(bool v) { services.Settings.AllowClipboard = v; NudgeServiceSettingsCheck(); });
            allowFilesCheck = MakeToggle("ファイルの送受信", 14, 82, 392, settings.AllowFileTransfer,
                delegate(bool v) { services.Settings.AllowFileTransfer = v; NudgeServiceSettingsCheck(); });
            toolTips.SetToolTip(allowFilesCheck, "接続してきた人が、このPCとの間でファイルをやりとりできます。\n" +
                "操作する側は、相手の画面にファイルをドラッグ＆ドロップすると送れます。\n" +
                "受け取ったファイルは C:\\Users\\Public\\Downloads に置かれます。\n" +
                "取り出したいときは、ビューアのツールバーの［ファイル転送］から。");
            permCard.Controls.AddRange(new Control[] { allowInputCheck, allowClipboardCheck, allowFilesCheck });

            Card startCard = new Card("起動", 350, 294, 330, 132);
            // Besides keeping the setting, writes or removes the current user's Run value through
            // SetAutoStart.
            autoStartCheck = MakeToggle("Windows 起動時に自動で待ち受ける", 12, 30, 300, settings.StartWithWindows,
                delegate(bool v) { services.Settings.StartWithWindows = v; SetAutoStart(v); });
            toolTips.SetToolTip(autoStartCheck, "いつでも接続を受けたいPC（事務所の端末など）で有効にしてください。");
            privilegeLabel = new Label();
            privilegeLabel.Location = new Point(12, 56); privilegeLabel.Size = new Size(306, 16);
            privilegeNote = new Label();
            privilegeNote.Location = new Point(12, 74); privilegeNote.Size = new Size(306, 16);
            privilegeNote.ForeColor = Theme.Muted;
            Button systemModeButton = new Button();
            systemModeButton.Text = "最高権限";
            systemModeButton.Location = new Point(12, 96); systemModeButton.Size = new Size(96, 24);
            // System mode is gated by ProNotice.Allows; when it returns false, the privilege mode
            // is left unchanged.
            systemModeButton.Click += delegate(object sender, EventArgs e)
            {
                if (!ProNotice.Allows(this, "ロック画面の操作（最高権限でのサーバ起動）",
                    "サービスとして動くことで、サインイン画面やUACの確認画面まで遠隔で操作できます。"
                    + "Windows Update で勝手に再起動されても、出社せずに入り直せます。"))
                {
                    return;
                }
                SetPrivilegeMode(PrivilegeMode.System);
            };
            toolTips.SetToolTip(systemModeButton,
                "ロック画面やUACの確認画面も含めて、すべて操作できます。"
                + "Windows Update で勝手に再起動されても、サインイン画面から遠隔で入れます。");
            Button adminModeButton = new Button();
            adminModeButton.Text = "管理者権限";
            adminModeButton.Location = new Point(114, 96); adminModeButton.Size = new Size(96, 24);
            adminModeButton.Click += delegate(object sender, EventArgs e) { SetPrivilegeMode(PrivilegeMode.Administrator); };
            toolTips.SetToolTip(adminModeButton, "業務システムやタスクマネージャなど管理者権限のアプリを操作できます。ロック画面には届きません。");
            Button userModeButton = new Button();
            userModeButton.Text = "一般ユーザ";
            userModeButton.Location = new Point(216, 96); userModeButton.Size = new Size(96, 24);
            userModeButton.Click += delegate(object sender, EventArgs e) { SetPrivilegeMode(PrivilegeMode.User); };
            toolTips.SetToolTip(userModeButton, "何も登録しない既定の状態です。管理者権限のアプリとロック画面は操作できません。");
            startCard.Controls.AddRange(new Control[] { autoStartCheck, privilegeLabel, privilegeNote,
                systemModeButton, adminModeButton, userModeButton });

            // 接続中の相手と切断
            Card conCard = new Card("現在このPCに接続している相手", 14, 566, 666, 124);
            sessionList = new ListView();
            sessionList.View = View.Details; sessionList.FullRowSelect = true;
            sessionList.Location = new Point(12, 34); sessionList.Size = new Size(546, 76);
            // Widths are written for 96 dpi and multiplied by DeviceDpi/96 with integer division;
            // at 144 dpi, for example, the 150-pixel column becomes 225.
            sessionList.Columns.Add("接続元", 150 * DeviceDpi / 96); sessionList.Columns.Add("経過", 60 * DeviceDpi / 96);
            sessionList.Columns.Add("fps", 44 * DeviceDpi / 96); sessionList.Columns.Add("送信量", 80 * DeviceDpi / 96);
            sessionList.Columns.Add("画質", 100 * DeviceDpi / 96); sessionList.Columns.Add("保護", 96 * DeviceDpi / 96);
            disconnectButton = new Button();
            disconnectButton.Text = "切断";
            disconnectButton.Location = new Point(566, 34); disconnectButton.Size = new Size(88, 28);
            // Rows are tagged by origin: HostSession for the window's listener, WebSession for
            // browser clients, and a plain endpoint string for rows read from the service. Service
            // rows can only be asked to disconnect, through a request file.
            disconnectButton.Click += delegate(object sender, EventArgs e)
            {
                // 複数選択に対応し、ウィンドウ側とサービス側の接続を両方あつかう。
                List<ListViewItem> picks = new List<ListViewItem>();
                foreach (ListViewItem item in sessionList.SelectedItems) { picks.Add(item); }
                // With nothing selected and a single row listed, that row is disconnected without
                // asking the user to pick it.
                if (picks.Count == 0 && sessionList.Items.Count == 1) { picks.Add(sessionList.Items[0]); }
                if (picks.Count == 0)
                {
                    MessageBox.Show(this, sessionList.Items.Count == 0 ? "接続している相手がいません。" : "切断する相手を、一覧から選んでください。",
                        "切断", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                foreach (ListViewItem item in picks)
                {
                    HostSession session = item.Tag as HostSession;
                    if (session != null) { session.Stop(); continue; }
                    WebSession web = item.Tag as WebSession;
                    if (web != null) { web.Stop(); continue; }
                    string endpoint = item.Tag as string;
                    if (endpoint != null) { AskAgentToDisconnect(endpoint); }
                }
            };
            conCard.Controls.AddRange(new Control[] { sessionList, disconnectButton });

            Card browserCard = new Card("ブラウザからの接続（社内LAN・VPN の中で）", 14, 434, 666, 124);
            Label browserIntro = new Label();
            browserIntro.Location = new Point(14, 30); browserIntro.Size = new Size(638, 18);
            browserIntro.ForeColor = Theme.Muted;
            browserIntro.Text = "タブレットやスマホから、アプリを入れずにブラウザだけで接続できます。有効にするには、下にブラウザ用パスワードを設定してください。";
            webPasswordBox = new TextBox();
            webPasswordBox.Location = new Point(148, 54); webPasswordBox.Size = new Size(150, 24);
            webPasswordBox.Text = settings.WebPassword;
            webPasswordBox.UseSystemPasswordChar = true;
            // Same pattern as the native password: save on each change, nudge the service on
            // Leave. While the web password is empty, RefreshState reports browser access as off.
            webPasswordBox.TextChanged += delegate(object sender, EventArgs e)
            {
                services.Settings.SetWebPassword(webPasswordBox.Text);
                services.Settings.Save();
                RefreshState();
            };
            webPasswordBox.Leave += delegate(object sender, EventArgs e)
            {
                if (ServiceOwnsTheListener()) { NudgeServiceSettingsCheck(); }
            };
            myPasswordBox.Leave += delegate(object sender, EventArgs e)
            {
                if (ServiceOwnsTheListener()) { NudgeServiceSettingsCheck(); }
            };
            Button generateWebPass = new Button();
            generateWebPass.Text = "生成";
            generateWebPass.Location = new Point(306, 54); generateWebPass.Size = new Size(66, 24);
            // As with the native password, generating reveals the box's text, and the assignment
            // saves the new password through TextChanged.
            generateWebPass.Click += delegate(object sender, EventArgs e)
            {
                webPasswordBox.UseSystemPasswordChar = false;
                webPasswordBox.Text = Crypto.GeneratePassword(10);
            };
            Button showWebPass = new Button();
            showWebPass.Text = "表示";
            showWebPass.Location = new Point(378, 54); showWebPass.Size = new Size(66, 24);
            showWebPass.Click += delegate(object sender, EventArgs e)
            {
                webPasswordBox.UseSystemPasswordChar = !webPasswordBox.UseSystemPasswordChar;
            };
            browserHintLabel.Location = new Point(14, 82); browserHintLabel.Size = new Size(638, 18);
            Label browserNote = new Label();
            browserNote.Location = new Point(14, 102); browserNote.Size = new Size(638, 16);
            browserNote.ForeColor = Theme.Muted;
            browserNote.Text = "※ ブラウザ経路は暗号化されません。信頼できる社内LAN・VPNの中でお使いください。確実さ重視ならアプリ接続を。";
            browserCard.Controls.AddRange(new Control[] {
                browserIntro,
                Caption("ブラウザ用パスワード", 14, 56, 130), webPasswordBox, generateWebPass, showWebPass,
                browserHintLabel, browserNote
            });
            toolTips.SetToolTip(webPasswordBox, "空欄のあいだはブラウザからは繋げません（拒否されます）。8文字以上を推奨。\nネイティブ接続のパスワードとは別物です。混ぜないでください。\nつなぎ方: 同じLAN／VPN の中から http://<このPCのIP>:" + settings.Port + "/ を開く。");

            servePage.Controls.AddRange(new Control[] { hintCard, addrCard, listenCard, permCard, startCard, browserCard, conCard });

            // ---- 「自動更新」 ---------------------------------------------
            Card updateCard = new Card("自動更新", 14, 16, 666, 210);
            Label updateHint = new Label();
            updateHint.Location = new Point(14, 34); updateHint.Size = new Size(636, 52);
            updateHint.Text =
                "更新フォルダに新しい版が置かれると、このPCが自動で自分を入れ替えます。\n" +
                "入れ替えは誰も接続していないときだけ行い、失敗したら元の版に戻します。\n" +
                "未入力のときは、このアプリを起動したフォルダを見ます。";
            updateFolderBox = new TextBox();
            updateFolderBox.Location = new Point(100, 92); updateFolderBox.Size = new Size(470, 24);
            updateFolderBox.Text = settings.EffectiveUpdateFolder;
            // Stores an empty setting when the typed folder equals Updater.DefaultFolder, ignoring
            // case and trailing backslashes, so the setting keeps following the default. For
            // example, with a default of C:\App, typing c:\app\ saves an empty string, while
            // C:\Share saves C:\Share.
            updateFolderBox.TextChanged += delegate(object sender, EventArgs e)
            {
                string typed = updateFolderBox.Text.Trim();
                string typedPath = typed.TrimEnd('\\');
                bool isDefault = string.Equals(typedPath, (Updater.DefaultFolder ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                services.Settings.UpdateFolder = isDefault ? "" : typed;
                services.Settings.Save();
                RefreshUpdateArrangement();
                RefreshPrivilegeState();
            };
            Button browse = new Button();
            browse.Text = "参照";
            browse.Location = new Point(578, 91); browse.Size = new Size(72, 26);
            browse.Click += delegate(object sender, EventArgs e)
            {
                // FolderPicker returns null on cancel, which leaves the box unchanged; a picked
                // folder goes through TextChanged and is saved.
                string picked = FolderPicker.Pick(this, "更新ファイルが置かれているフォルダを選んでください", updateFolderBox.Text);
                if (picked != null) { updateFolderBox.Text = picked; }
            };
            // Only the timer-driven check reads this toggle. The button below and requests through
            // services.RequestUpdate run regardless of it.
            autoUpdateCheck = MakeToggle("接続していないときに自動で更新する", 100, 126, 300, settings.AutoUpdate,
                delegate(bool v) { services.Settings.AutoUpdate = v; });
            Button updateNow = new Button();
            updateNow.Text = "今すぐ確認して更新";
            updateNow.Location = new Point(100, 156); updateNow.Size = new Size(160, 28);
            // force=true with reportWhenCurrent=true: updates even while sessions are open, and
            // reports when nothing newer is found.
            updateNow.Click += delegate(object sender, EventArgs e) { RunUpdateCheck(true, true); };
            updateStatusLabel = new Label();
            updateStatusLabel.Location = new Point(272, 162); updateStatusLabel.Size = new Size(378, 40);
            updateStatusLabel.ForeColor = Theme.Muted;
            updateStatusLabel.Text = "現在 " + AppInfo.Display;
            updateCard.Controls.AddRange(new Control[] {
                updateHint, Caption("更新フォルダ", 14, 90, 84), updateFolderBox, browse, autoUpdateCheck, updateNow, updateStatusLabel
            });

            Card recommendedCard = new Card("推奨の使い方", 14, 238, 666, 132);
            Label howTitle = new Label();
            howTitle.Location = new Point(14, 34); howTitle.Size = new Size(636, 20);
            howTitle.Font = new Font(Font, FontStyle.Bold);
            howTitle.ForeColor = Theme.Accent;
            howTitle.Text = "配布は共有フォルダから。実行は各PCのローカルから。";
            Label howBody = new Label();
            howBody.Location = new Point(14, 56); howBody.Size = new Size(636, 52);
            howBody.Text =
                "1.  ClearRemote.exe を各PCのローカル（例: C:\\ClearRemote）にコピーして実行します\n" +
                "2.  上の［更新フォルダ］に、配布元の共有フォルダを指定します\n" +
                "→   以降は共有フォルダに新しい版を置くだけで、各PCが自分で最新版になります。";

            updateArrangementLabel = new Label();
            updateArrangementLabel.Location = new Point(14, 110); updateArrangementLabel.Size = new Size(636, 18);
            recommendedCard.Controls.AddRange(new Control[] { howTitle, howBody, updateArrangementLabel });

            Card warnCard = new Card("注意", 14, 380, 666, 76);
            Label warnText = new Label();
            warnText.Location = new Point(14, 34); warnText.Size = new Size(636, 36);
            warnText.Text = "更新ファイルは署名を検証します。署名が合わないものは実行しません。\n更新フォルダに書き込める人が全PCで任意のプログラムを動かせる、という事故を防ぐためです。";
            warnCard.Controls.Add(warnText);
            updatePage.Controls.AddRange(new Control[] { updateCard, recommendedCard, warnCard });

            // AppendLog clears this box once it passes 400 lines, so it only ever shows recent
            // lines.
            logBox = new TextBox();
            logBox.Multiline = true; logBox.ReadOnly = true; logBox.ScrollBars = ScrollBars.Vertical;
            logBox.Location = new Point(12, 12); logBox.Size = new Size(668, 520);
            logBox.Font = Theme.Mono(9f);
            logPage.Controls.Add(logBox);

            // 下部の状態バー（2段）：1段目＝公開状態／2段目＝ライセンス状態
            statusPanel = new Panel();
            // At its design position of 756 it sits just under the 736-pixel tab control;
            // FitWindowToScreen moves it up by the same amount it takes off the tabs.
            statusPanel.Location = new Point(10, 756); statusPanel.Size = new Size(700, 62);
            statusPanel.BorderStyle = BorderStyle.FixedSingle;
            stateLabel = new Label();
            stateLabel.Location = new Point(10, 8); stateLabel.Size = new Size(520, 20);
            stateLabel.Font = Theme.Ui(10f, FontStyle.Bold);
            // The click does something only when RefreshState last set a click action.
            stateLabel.Click += delegate(object sender, EventArgs e)
            {
                if (stateClickAction == StateClickPush) { PushSettingsToService(); }
                else if (stateClickAction == StateClickRecoverPassword) { RecoverUnreadablePassword(); }
            };
            licenseLabel = new Label();
            licenseLabel.Location = new Point(10, 34); licenseLabel.Size = new Size(520, 20);
            // Built as locals and then stored in the fields; RefreshLicense updates them through
            // the fields.
            Button registerLicenseButton = new Button();
            registerLicenseButton.Text = "ライセンスを登録";
            registerLicenseButton.Location = new Point(544, 6); registerLicenseButton.Size = new Size(142, 24);
            registerLicenseButton.Click += delegate(object sender, EventArgs e) { RegisterLicense(); };
            LinkLabel purchaseLink = new LinkLabel();
            purchaseLink.Text = "Pro版を購入";
            purchaseLink.Location = new Point(544, 36); purchaseLink.Size = new Size(142, 20);
            purchaseLink.TextAlign = ContentAlignment.MiddleCenter;
            // On each click, opens whatever linkTarget holds through the shell's default handler;
            // failures are logged but not shown to the user.
            purchaseLink.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e)
            {
                try { Process.Start(linkTarget); }
                catch (Exception ex) { Log.Write("ページを開けません: " + ex.Message); }
            };
            this.registerLicenseButton = registerLicenseButton;
            this.purchaseLink = purchaseLink;
            statusPanel.Controls.AddRange(new Control[] { stateLabel, licenseLabel, registerLicenseButton, purchaseLink });

            Controls.AddRange(new Control[] { tabs, statusPanel });

            // Called once every control has been added to the form, before theming and the tray
            // icon are set up.
            UiScale.ScaleForm(this);

            // ボタンと入力欄の配色をそろえ、主ボタンを目立たせる
            ApplyTheme(this);

            BuildTray();
        }

        // 配色の適用（ボタンは Theme.Primary／Theme.Secondary、それ以外は Theme.Input）
        private void ApplyTheme(Control parent)
        {
            // Walks the whole control tree. Tab pages get the background colour, connectButton is
            // styled as primary and other buttons as secondary. Every other control, tab pages and
            // containers included, goes through Theme.Input before its children are themed.
            foreach (Control c in parent.Controls)
            {
                TabPage page = c as TabPage;
                if (page != null) { page.BackColor = Theme.Bg; }
                Button b = c as Button;
                if (b != null)
                {
                    if (b == connectButton) { Theme.Primary(b); } else { Theme.Secondary(b); }
                }
                else
                {
                    Theme.Input(c);
                }
                if (c.HasChildren) { ApplyTheme(c); }
            }
        }

        /// <summary>
        /// Checked is set before the handler is attached, so the initial value neither runs apply
        /// nor saves. Each later change runs apply with the new state and then saves the settings.
        /// </summary>
        private CheckBox MakeToggle(string text, int x, int y, int w, bool value, Action<bool> apply)
        {
            CheckBox cb = new CheckBox();
            cb.Text = text; cb.Location = new Point(x, y); cb.Size = new Size(w, 22); cb.Checked = value;
            cb.CheckedChanged += delegate(object sender, EventArgs e) { apply(cb.Checked); services.Settings.Save(); };
            return cb;
        }

        // ---------- トレイアイコン ---------------------------------------

        // 実行ファイルのアイコンを使う（取れなければ null）
        private static Icon LoadAppIcon()
        {
            // A null result leaves the tray and the form without a custom icon and makes
            // WithConnectedDot draw the dot on its own.
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { return null; }
        }

        /// <summary>
        /// Draws the base icon into a transparent 32×32 bitmap, then adds a 14-pixel green disc
        /// with a 2-pixel white ring at (17,17), so the dot sits in the bottom-right corner and
        /// ends inside the 32-pixel edge. The Icon is built from the bitmap's HICON, which is why
        /// the bitmap can be disposed here.
        /// </summary>
        private static Icon WithConnectedDot(Icon baseIcon)
        {
            using (Bitmap bitmap = new Bitmap(32, 32))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Transparent);
                    if (baseIcon != null) { graphics.DrawIcon(baseIcon, new Rectangle(0, 0, 32, 32)); }
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(40, 190, 90)))
                    {
                        graphics.FillEllipse(brush, 17, 17, 14, 14);
                    }
                    using (Pen pen = new Pen(Color.White, 2f))
                    {
                        graphics.DrawEllipse(pen, 17, 17, 14, 14);
                    }
                }
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }

        /// <summary>
        /// Builds both tray icons once, plus a two-item menu. The Exit item sets reallyExit so
        /// OnFormClosing lets the form close instead of hiding it.
        /// </summary>
        private void BuildTray()
        {
            idleIcon = LoadAppIcon();
            activeIcon = WithConnectedDot(idleIcon);
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem openItem = new ToolStripMenuItem("ウィンドウを表示");
            openItem.Click += delegate(object sender, EventArgs e) { RestoreWindow(); };
            ToolStripMenuItem exitItem = new ToolStripMenuItem("終了");
            exitItem.Click += delegate(object sender, EventArgs e) { reallyExit = true; Close(); };
            menu.Items.Add(openItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);

            tray = new NotifyIcon();
            tray.Icon = idleIcon;
            tray.Visible = true;
            tray.Text = AppName;
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate(object sender, EventArgs e) { RestoreWindow(); };
            // フォームのアイコンもトレイと同じものにする
            Icon = idleIcon;
        }

        // 縮小の見積もりに使う高さ（96dpi基準のpx）
        private const int MinTabsHeightPx = 300;

        // Mono の WinForms には Control.DeviceDpi が無いので、画面の DPI を UiScale から求める
        private new int DeviceDpi { get { return (int)Math.Round(96 * UiScale.DpiScale); } }

        /// <summary>
        /// Another instance of the program brings this window forward by sending the message
        /// SingleInstance defines; base processing still runs for every message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // 2重起動された側から「この窓を前に出して」の合図が来たとき
            if (m.Msg == SingleInstance.ShowWindowMessage) { RestoreWindow(); }
            base.WndProc(ref m);
        }

        // 最小化されているときだけ元に戻す。見えているものの大きさは触らない
        private void RestoreWindow()
        {
            // Close() したあとに合図が届くことがある
            if (IsDisposed) { return; }
            // Shows a hidden form, un-minimizes it and puts it back on the taskbar before
            // activating it; window sizes are left as they are.
            if (!Visible) { Show(); }
            if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
            ShowInTaskbar = true;
            Activate();
            BringToFront();
            try { SetForegroundWindow(Handle); } catch { }
        }

        /// <summary>
        /// Records the design sizes on the first call, then takes WindowFit.Shrink's result off the
        /// tab height, the status bar's top and the window height together. While the window is not
        /// in Normal state, it only flags the fit for OnResize.
        /// </summary>
        private void FitWindowToScreen()
        {
            if (IsDisposed || tabs == null || statusPanel == null) { return; }
            if (!designCaptured)
            {
                // 一度縮めても、次に呼ばれたときは設計時の寸法から計算し直す
                designTabsHeight = tabs.Height;
                designStatusTop = statusPanel.Top;
                designHeight = Height;
                designCaptured = true;
            }
            if (WindowState != FormWindowState.Normal)
            {
                // 最小化中などは寸法が当てにならないので、通常表示に戻ったときに測り直す
                fitPending = true;
                return;
            }
            // Cleared before the Height change below; otherwise the resize that change causes
            // would call this method again through OnResize.
            fitPending = false;
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // 見積もりは96dpi基準なので、いまのDPIに換算して比べる
            int minTabsHeight = MinTabsHeightPx * DeviceDpi / 96;
            int shrink = WindowFit.Shrink(designHeight, designTabsHeight, minTabsHeight, area.Height);

            // Using the 96-dpi design values: a shrink of 100 turns the 736-pixel tabs into 636,
            // moves the status bar from 756 to 656 and takes 100 off the window, while a shrink of
            // 0 restores the design layout. Each value is written only when it differs from the
            // current one.
            if (tabs.Height != designTabsHeight - shrink) { tabs.Height = designTabsHeight - shrink; }
            if (statusPanel.Top != designStatusTop - shrink) { statusPanel.Top = designStatusTop - shrink; }
            if (Height != designHeight - shrink) { Height = designHeight - shrink; }
            // 縮めたあと、作業領域に収まる位置へ置き直す
            Rectangle placed = WindowFit.Place(Bounds, area);
            // Moves the window only when WindowFit.Place returns bounds different from the current
            // ones.
            if (placed != Bounds) { Bounds = placed; }
        }

        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            RefitLater();
        }

        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // 拡大率の変更もここに届く。ほかの設定変更でも届くため、Desktop の変更だけに反応する
            if (e.Category != UserPreferenceCategory.Desktop) { return; }
            RefitLater();
        }

        /// <summary>
        /// Posts the fit to the form's UI thread through BeginInvoke. A form whose handle is
        /// already gone throws InvalidOperationException, which is ignored here.
        /// </summary>
        private void RefitLater()
        {
            if (IsDisposed) { return; }
            try
            {
                BeginInvoke((Action)(delegate()
                {
                    // 送ったあとに閉じられていたら Size を触らない
                    if (!IsDisposed) { FitWindowToScreen(); }
                }));
            }
            catch (InvalidOperationException) { /* close-race */ }
        }

        /// <summary>
        /// Fits only when a fit was skipped while the window was not Normal and the window is now
        /// back in Normal state.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // 最小化から戻したあと、縮められたままにしない
            if (fitPending && WindowState == FormWindowState.Normal) { FitWindowToScreen(); }
        }

        /// <summary>
        /// SystemEvents are static events, so the handlers are removed here; otherwise those events
        /// would keep referencing the disposed form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs when the form is first shown: fits the window, subscribes to display changes, loads
        /// the logs, starts the clipboard monitor, settles who listens, refreshes every view and
        /// starts the timers.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            FitWindowToScreen();   // 収まらない画面でも必ず画面に入れる
            // Each handler is removed before it is added, so running this again can't subscribe it
            // twice.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            // 拡大率の変更は DisplaySettingsChanged を送らないので、こちらも受ける
            Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

            // Copies the existing log lines first and the tail of the service's log next, then
            // subscribes to new lines.
            foreach (string line in Log.Snapshot()) { AppendLog(line); }
            AppendServiceLog();   // 新しいログを受け取り始める前に済ませる
            Log.Written += OnLogWritten;
            // Local clipboard changes are forwarded to connected peers through the services
            // events.
            clipboard = new ClipboardMonitor();
            // 手元のクリップボードの変化は services から接続先へ渡す
            clipboard.LocalTextCopied += delegate(string text) { services.RaiseClipboardCopied(text); };
            clipboard.LocalImageCopied += delegate(byte[] png) { services.RaiseClipboardImageCopied(png); };
            clipboard.LocalFilesCopied += delegate(ClipboardFileOffer o) { services.RaiseClipboardFilesCopied(o); };
            // Adopting only changes settings on a PC with an installed service. The window
            // listener itself starts only when no service is installed and accepting is on.
            AdoptOperatedRoleIfServiceIsInstalled();
            StartListeningIfItIsOurs();
            ReportUpdateIfVersionChanged();
            RefreshAddresses();
            RefreshProfiles();
            RefreshState();
            RefreshLicense();
            RefreshUpdateArrangement();
            RefreshPrivilegeState();
            RefreshFirewallState();

            {
                // Every second: rebuild the session list (which ends with RefreshState), refresh
                // the status once more, give up the port if a service now owns listening, and
                // close for an update when asked.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 1000;
                timer.Tick += delegate(object sender, EventArgs ev)
                {
                    RefreshSessions();
                    RefreshState();
                    ReleasePortIfServiceOwnsIt();
                    StandAsideForUpdate();
                };
                timer.Start();

                // 自動更新（25秒後に初回確認・以後30分ごと）
                services.RequestUpdate = delegate()
                {
                    // May be called from another thread, so the check is posted to the UI thread.
                    // It is forced, but reports nothing when already up to date.
                    if (IsDisposed) { return; }
                    try { BeginInvoke((Action)delegate() { RunUpdateCheck(true, false); }); }
                    catch (InvalidOperationException) { /* close-race */ }
                };
                // The first tick switches the interval to 30 minutes, so only the first check
                // comes after 25 seconds.
                updateTimer = new System.Windows.Forms.Timer();
                updateTimer.Interval = 25000;
                updateTimer.Tick += delegate(object sender, EventArgs ev)
                {
                    updateTimer.Interval = 1800000;
                    if (services.Settings.AutoUpdate) { RunUpdateCheck(false, false); }
                };
                updateTimer.Start();

                // Hides only after all the setup above, so listening and the timers keep running
                // while the window stays in the tray.
                if (services.Settings.StartMinimized) { Hide(); }
            }
        }

        /// <summary>
        /// A user close is turned into hiding to the tray unless reallyExit is set. Other close
        /// reasons, such as Windows shutting down, go straight to teardown.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!toldAboutTray && tray != null)
                {
                    toldAboutTray = true;
                    tray.ShowBalloonTip(4000, AppName,
                        "タスクトレイに常駐しました。待ち受けは続いています。\n" +
                        "アイコンをダブルクリックすると戻ります。終了は右クリックから。",
                        ToolTipIcon.Info);
                }
                return;
            }

            // Teardown order: stop receiving log lines, dispose the listener and the clipboard
            // monitor, then hide and dispose the tray icon so it leaves the notification area.
            Log.Written -= OnLogWritten;
            try { listener.Dispose(); } catch { }
            try { if (clipboard != null) { clipboard.Dispose(); } } catch { }
            if (tray != null) { tray.Visible = false; tray.Dispose(); }
            base.OnFormClosing(e);
        }

        // ---------- セッション一覧（1秒ごと） ----------------------------

        // 接続しようとしている相手から、いまこのPCへ接続が来ていればそのアドレスを返す
        private string IncomingSessionFrom(string host)
        {
            // Returns the address of an incoming connection, from the window's listener or the
            // service's list, that matches the host the user is about to connect to. Returns null
            // when nothing matches, nothing is incoming or the name doesn't resolve.
            if (string.IsNullOrEmpty(host)) { return null; }

            // サービスが受け持っている相手も数える
            List<string> incoming = new List<string>();
            foreach (HostSession session in listener.Sessions)
            {
                incoming.Add(NetInfo.AddressOf(session.RemoteEndpoint));
            }
            // Service-held connections count only when a service is installed.
            if (ServiceControl.IsInstalled())
            {
                incoming.AddRange(AgentMode.ConnectedAddresses());
            }
            // Returning here avoids a DNS lookup when nothing is incoming.
            if (incoming.Count == 0) { return null; }

            List<string> wanted = new List<string>();
            {
                IPAddress asIp;
                // An IP literal is compared in IPAddress's canonical text form, so ::0001 becomes
                // ::1; a host name is resolved and every address it returns is compared.
                if (IPAddress.TryParse(host, out asIp))
                {
                    wanted.Add(asIp.ToString());   // 表記をそろえて比べる
                }
                else
                {
                    try
                    {
                        foreach (IPAddress resolved in Dns.GetHostAddresses(host))
                        {
                            wanted.Add(resolved.ToString());
                        }
                    }
                    catch { return null; }   // 名前を解決できないときは判定しない
                }
                // Comparison is case-insensitive string equality, so the incoming strings must be
                // in the same canonical form; the first match wins.
                foreach (string incomingAddress in incoming)
                {
                    foreach (string want in wanted)
                    {
                        if (string.Equals(incomingAddress, want, StringComparison.OrdinalIgnoreCase))
                        {
                            return incomingAddress;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Validates the target on the UI thread, then connects on a background thread. It comes
        /// back to the UI thread through BeginInvoke to either report the error or open a
        /// ViewerForm.
        /// </summary>
        private void StartConnect()
        {
            string host = hostBox.Text.Trim();
            if (host.Length == 0)
            {
                MessageBox.Show(this, "接続先の IP を入力してください。", "接続");
                return;
            }
            if (NetInfo.IsThisMachine(host))
            {
                // 繋ぐ前に断る。繋がったあとに切れると、合せ鏡になった黒い窓が残る
                MessageBox.Show(this, "このPC自身には接続できません。\n\n" +
                    "自分に接続すると、画面の中に同じ画面が果てしなく映り込み（合せ鏡）、マウスの動きも両端のあいだを回り続けます。" +
                    "得られるものが何もないため、こちら側でお断りしています。\n\n操作したい相手のPCのIPアドレスを入れてください。", "自分自身には接続できません", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Checked before connecting. A non-null result needs the user's OK and is kept for the
            // hint shown in the viewer.
            string mirror = IncomingSessionFrom(host);
            // 繋ぐ前に納得してもらう
            if (mirror != null && MessageBox.Show(this, mirror + " からは、いまこのPCへ接続が来ています。\n\n" +
                "互いに映し合うと、マウスの動きが両者のあいだを循環します。動かすほど重くなり、抜け出しにくくなります。\n\n■ 抜けられなくなったら\n" +
                "　　Ctrl + Alt + Shift + Q  …  切断する（相手からこちらへの接続も一緒に切れます）\n" +
                "　　Ctrl + Alt + Shift + K  …  キー透過を切る（接続はそのまま、手元が戻ります）\n\n" +
                "※ ESC では抜けられません。ESC は相手に届く作りのためです。\n\nこのまま接続しますか？",
                "互いに映し合う状態になります", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
            {
                return;
            }
            // Control values are read here, on the UI thread; the worker thread only uses these
            // copies.
            int port = (int)portBox.Value;
            string password = passwordBox.Text;
            // The button stays disabled until the worker posts back, which keeps a second connect
            // from starting in the meantime.
            connectButton.Enabled = false;
            connectButton.Text = "接続中";

            // A new ViewerSession is created for each attempt; the worker connects it, and the UI
            // thread later either disposes it or hands it to the viewer.
            ViewerSession session = new ViewerSession();
            Thread connectThread = new Thread(delegate()
            {
                string error = null;
                // Any exception from Connect becomes the error message shown later on the UI
                // thread.
                try { session.Connect(host, port, password, 8000); }
                catch (Exception ex) { error = ex.Message; }
                try
                {
                    BeginInvoke((Action)delegate()
                    {
                        connectButton.Enabled = true;
                        connectButton.Text = "接　続";
                        if (error != null)
                        {
                            // The session is disposed only on failure; on success it is handed to
                            // the ViewerForm.
                            session.Dispose();
                            MessageBox.Show(this, error, "接続できません", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        // Only a successful connection enters the history, with the port and
                        // password that worked.
                        services.Settings.RememberProfile(host, port, password);
                        RefreshProfiles();
                        ViewerForm viewer = new ViewerForm(session, services.Settings,
                            new ViewerTarget(host, port, password));
                        // The viewer can check again for a mirror loop with the same host, and can
                        // stop the incoming side through DisconnectIncomingByAddress.
                        viewer.FindMirrorPeer = () => IncomingSessionFrom(host);
                        viewer.DisconnectIncomingFrom = DisconnectIncomingByAddress;
                        viewer.Show();
                        if (mirror != null)
                        {
                            viewer.ShowLocalHint("互いに映し合っています。抜けるには Ctrl+Alt+Shift+Q（切断）または Ctrl+Alt+Shift+K（キー透過を切る）。ESC は相手に届きます");
                        }
                    });
                }
                catch (InvalidOperationException) { /* close-race: フォームが閉じていた */ }
            });
            // A background thread doesn't hold the process open if the program exits during a
            // connect.
            connectThread.IsBackground = true;
            connectThread.Start();
        }

        /// <summary>
        /// Clamps the stored port into the box's range before assigning it, so 0 becomes 1 and
        /// 70000 becomes 65535, and an odd history entry can't throw.
        /// </summary>
        private void ApplyProfile(ConnectionProfile p)
        {
            portBox.Value = Math.Min(portBox.Maximum, Math.Max(portBox.Minimum, p.Port));
            passwordBox.Text = p.Password;
            hostBox.Text = p.Host;
        }

        /// <summary>
        /// The combo box shows the selected profile's host itself, so only the port and password
        /// are copied; a selection that isn't a profile is ignored.
        /// </summary>
        private void OnProfileSelected(object sender, EventArgs e)
        {
            ConnectionProfile selected = hostBox.SelectedItem as ConnectionProfile;
            if (selected == null) { return; }
            portBox.Value = Math.Min(portBox.Maximum, Math.Max(portBox.Minimum, selected.Port));
            passwordBox.Text = selected.Password;
        }

        // 履歴を1件消す（ドロップダウンの『×』は、入力欄を余所見で消しやすいので使わない）
        private void ForgetProfile(ConnectionProfile p)
        {
            // Removes the profile by reference and saves. The box is emptied only when its trimmed
            // text matches the removed host, ignoring case.
            services.Settings.Profiles.Remove(p);
            services.Settings.Save();
            if (string.Equals(hostBox.Text.Trim(), p.Host, StringComparison.OrdinalIgnoreCase))
            {
                hostBox.Text = "";   // いま入力している接続先を消したら、欄も空にする
            }
            RefreshProfiles();
            Log.Write("履歴から削除しました: " + p.Host);
        }

        private void RefreshProfiles()
        {
            // The typed text is read before the items are cleared and written back afterwards.
            // When the box is blank and history exists, the first profile fills in host, port and
            // password.
            string typed = hostBox.Text;
            hostBox.Items.Clear();
            foreach (ConnectionProfile p in services.Settings.Profiles) { hostBox.Items.Add(p); }
            if (hostBox.Items.Count > 0 && typed.Trim().Length == 0)
            {
                ApplyProfile((ConnectionProfile)hostBox.Items[0]);
            }
            else
            {
                hostBox.Text = typed;   // 入力中の文字を保つ
            }
        }

        // ---------- アドレス -------------------------------------------

        private void RefreshAddresses()
        {
            addressList.Items.Clear();
            List<LocalAddress> all = NetInfo.LocalAddresses();
            foreach (LocalAddress a in all) { addressList.Items.Add(a); }
            // 初期表示の選択は、いちばんそれらしい1件
            int best = -1;
            // Three passes choose the initial selection: the first address that is neither virtual
            // nor VPN, else the first non-virtual one, else the first one. For example, [virtual,
            // VPN, LAN] selects index 2, and [virtual, VPN] selects index 1.
            for (int i = 0; i < all.Count && best < 0; i++)
            {
                if (!all[i].LikelyVirtual && !all[i].LikelyVpn) { best = i; }
            }
            for (int i = 0; i < all.Count && best < 0; i++)
            {
                if (!all[i].LikelyVirtual) { best = i; }
            }
            if (best < 0 && all.Count > 0) { best = 0; }   // 仮想アダプタしか見つからない環境でも1件は出しておく
            if (best >= 0)
            {
                // Setting the index raises SelectedIndexChanged, which refreshes the status and
                // the hints.
                addressList.SelectedIndex = best;
            }
        }

        // 設定を変えたら、まもなくサービスへの反映を点検し直す
        private void NudgeServiceSettingsCheck()
        {
            // Starting at 7 makes the next query run on the third RefreshState call instead of
            // after ten. Clearing the flags lets a stale result be reported again.
            staleCheckTick = 7;
            serviceSettingsStale = false;
            toldAboutStaleSettings = false;
        }

        // パスワード欄を入力中か
        private bool IsEditingSecret()
        {
            // True while any of the three password boxes has focus; used to hold back the modal
            // stale-settings prompt.
            return (myPasswordBox != null && myPasswordBox.Focused)
                || (webPasswordBox != null && webPasswordBox.Focused)
                || (passwordBox != null && passwordBox.Focused);
        }

        // この画面で変えた設定はユーザ側に保存されるため、SYSTEM のサービスには届かないことがある
        private void RefreshServiceSettingsFreshness()
        {
            // Called from every RefreshState. The one-second timer makes two RefreshState calls
            // per tick, since RefreshSessions ends with one. When only the timer drives it, the
            // query therefore runs about every five seconds, and about a second and a half after a
            // nudge.
            if (++staleCheckTick < 10) { return; }
            staleCheckTick = 0;
            bool stale = ServiceControl.ServiceSettingsAreStale(services.Settings);
            if (stale != serviceSettingsStale)
            {
                serviceSettingsStale = stale;
                if (!stale) { toldAboutStaleSettings = false; }   // 解消されたら言い直せる
            }
            // Nothing more to do when the service is up to date or the user has already been asked
            // about this episode.
            if (!stale || toldAboutStaleSettings) { return; }
            if (staleDialogsShown >= 3) { return; }   // これ以後はバーの表示に任せる

            // 入力中は問いかけで邪魔をしない
            if (IsEditingSecret()) { return; }

            // Both counters are updated before the modal box appears. Its message loop keeps the
            // one-second timer running, and the next RefreshState must not open a second prompt.
            staleDialogsShown++;
            toldAboutStaleSettings = true;
            if (MessageBox.Show(this,
                "この画面で変えた設定が、待ち受けているサービスにはまだ反映されていません。\n\n" +
                "サービスは SYSTEM として動いていて、この画面とは別の場所の設定を読みます。" +
                "そのため、パスワードを設定しても、実際には設定されていないまま接続を受け付け続けることがあります。\n\n" +
                "いま反映しますか？（管理者の確認が1回出ます）",
                "設定がサービスに届いていません",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            PushSettingsToService();
        }

        private void PushSettingsToService()
        {
            // Runs this exe elevated with AgentMode.PrepareSwitch and waits up to 60 s for it. It
            // then polls the service settings up to six times, 500 ms apart (about three seconds),
            // before reporting. All of this runs synchronously on the UI thread.
            if (!ConfirmUacIsReachable()) { return; }
            try
            {
                // 昇格した自分自身に、設定をサービスへ渡させる
                Process prep = Process.Start(new ProcessStartInfo(Updater.CurrentExePath, AgentMode.PrepareSwitch)
                {
                    Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden
                });
                // Process.Start with shell execute can return null, in which case nothing is
                // waited for and polling begins at once.
                if (prep != null) { prep.WaitForExit(60000); }

                // 反映されたかを数秒だけ見届ける
                for (int tick = 0; tick < 6; tick++)
                {
                    serviceSettingsStale = ServiceControl.ServiceSettingsAreStale(services.Settings);
                    if (!serviceSettingsStale) { break; }
                    Thread.Sleep(500);
                }
                Log.Write(serviceSettingsStale ? "設定をサービスへ反映できませんでした。" : "設定をサービスへ反映しました。");
                MessageBox.Show(this, serviceSettingsStale
                    ? "反映を確認できませんでした。\n\nサービスが起き上がる途中のこともあるので、数秒待つと消えることがあります。赤い帯が残るようなら、［最高権限］を選び直すと、登録のついでに反映されます。"
                    : "反映しました。サービスを再起動して、新しい設定で待ち受けています。",
                    "設定の反映", MessageBoxButtons.OK,
                    serviceSettingsStale ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Process.Start with the runas verb throws Win32Exception when the UAC prompt is
                // declined, so that case is only logged.
                Log.Write("設定の反映: 確認画面で中止されました。");
            }
            catch (Exception ex)
            {
                Log.Write("設定の反映に失敗: " + ex.Message);
            }
        }

        private bool ServiceOwnsTheListener()
        {
            // Any failure of the query counts as "no service", which lets the window listen
            // itself.
            try { return ServiceControl.IsInstalled(); } catch { return false; }
        }

        // 「操作される側」の権限を選んだとき：待ち受けを開ける。
        // すでに設定ファイルがあるPCでは、本人が選んだ［接続拒否］をそのままにする
        private void OpenListeningForOperatedRole()
        {
            // Only a PC without a settings file is switched to accepting; when the file exists, a
            // saved "refuse" is the user's choice and is only reported. The switch is set quietly,
            // and listening is then started explicitly through ApplyAcceptConnections.
            if (services.Settings.AcceptConnections) { return; }
            if (System.IO.File.Exists(AppSettings.FilePath))
            {
                Log.Write("権限の設定を変えましたが、［接続拒否］は本人が選んだ設定なので変えません。");
                MessageBox.Show(this,
                    "権限の設定は終わりました。\n\nただし［待ち受け設定］が［接続拒否］のままなので、まだ接続は受け付けません。\n受け付けるときは、上のスイッチを入れてください。",
                    AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            services.Settings.AcceptConnections = true;
            if (acceptCheck != null) { acceptCheck.SetCheckedQuietly(true); }
            ApplyAcceptConnections(true);
            services.Settings.Save();
            NudgeServiceSettingsCheck();
            Log.Write("このPCを「操作される側」にしたので、待ち受けを開きました。");
        }

        // サービス登録済みで設定ファイルがまだないPCは、待ち受けを開いた状態で始める
        private void AdoptOperatedRoleIfServiceIsInstalled()
        {
            try
            {
                // Same rule as OpenListeningForOperatedRole, applied at startup without any
                // message and without starting the listener; failures are ignored.
                if (services.Settings.AcceptConnections) { return; }
                if (System.IO.File.Exists(AppSettings.FilePath)) { return; }   // 本人が選んだ設定は触らない
                if (!ServiceControl.IsInstalled()) { return; }
                services.Settings.AcceptConnections = true;
                if (acceptCheck != null) { acceptCheck.SetCheckedQuietly(true); }
                services.Settings.Save();
                Log.Write("このPCはサービスとして登録済み（操作される側）のため、待ち受けを開いた状態で始めます。");
            }
            catch { }
        }

        private void StartListeningIfItIsOurs()
        {
            if (ServiceOwnsTheListener())
            {
                Log.Write("待ち受けはサービスが行います。このウィンドウは待ち受けません。");
                return;
            }
            // 待ち受けない設定のPCでウィンドウを開いても、ポートは開かない。相手を操作することはできる
            if (!services.Settings.AcceptConnections)
            {
                Log.Write("このPCは接続を受け付けない設定です。待ち受けは行いません。");
                return;
            }
            // Reached only when no service is installed and accepting is switched on.
            listener.Start(services.Settings.Port);
        }

        // サービスが待ち受けを持つようになったら、ウィンドウ側の待ち受けを止める
        private void ReleasePortIfServiceOwnsIt()
        {
            // Polled every second; does nothing unless the window listener is running and a
            // service has since been installed.
            if (!listener.IsRunning || !ServiceOwnsTheListener()) { return; }

            // 今やっているセッションには、区切りを伝えてから片づける
            HostSession[] ongoing = listener.Sessions;
            foreach (HostSession session in ongoing)
            {
                session.Notice("待ち受けをサービス（最高権限）へ戻します。もう一度接続してください。");
            }
            // Waits 300 ms before stopping, and only when there were sessions to notify.
            if (ongoing.Length > 0) { Thread.Sleep(300); }

            listener.Stop();
            Log.Write("サービスが待ち受けを持つべきなので、ウィンドウ側の待ち受けを止めました。");
        }

        // 待ち受けの入口（［接続を受け付ける］のスイッチ）
        private void ApplyAcceptConnections(bool accept)
        {
            // Turning on starts the window listener only if it isn't running and no service owns
            // listening. Turning off notifies and drops the current window sessions, then stops
            // the listener. Both directions save and refresh the status; errors are only logged.
            try
            {
                if (accept)
                {
                    if (!listener.IsRunning) { StartListeningIfItIsOurs(); }
                    Log.Write("このPCへの接続を受け付けます。");
                }
                else
                {
                    HostSession[] ongoing = listener.Sessions;
                    foreach (HostSession session in ongoing)
                    {
                        session.Notice("接続先が［このPCへの接続を受け付ける］を解除しました。");
                    }
                    if (ongoing.Length > 0) { Thread.Sleep(300); }
                    listener.Stop();
                    Log.Write("このPCへの接続を受け付けません。待ち受けを止めました。");
                }
                services.Settings.Save();
                RefreshState();
            }
            catch (Exception ex)
            {
                Log.Write("待ち受けの切り替えに失敗: " + ex.Message);
            }
        }

        // 自動更新で自分を置き換える直前：窓を閉じて道をあける。
        private void StandAsideForUpdate()
        {
            // Polled every second. The first time Updater asks, it shows the reason in the status
            // bar and a balloon, then closes for real 1.2 s later through a one-shot timer.
            if (IsDisposed || standingAside || !Updater.WasAskedToStandAside()) { return; }
            standingAside = true;
            Log.Write("更新のため、いったん終了します。（入れ替えが終わると開き直します）");
            try
            {
                stateLabel.ForeColor = Theme.Warn;
                stateLabel.Text = "更新のため、いったん閉じます（入れ替えが終わると自動で開き直します）";
                // Refresh repaints the label now, rather than whenever the message loop next
                // reaches it.
                stateLabel.Refresh();
                if (tray != null)
                {
                    tray.ShowBalloonTip(4000, AppName,
                        "更新のため、いったん閉じます。入れ替えが終わると自動で開き直します。",
                        ToolTipIcon.Info);
                }
            }
            catch { }
            System.Windows.Forms.Timer bye = new System.Windows.Forms.Timer();
            bye.Interval = 1200;   // 表示と通知を見せてから閉じる
            bye.Tick += delegate(object sender, EventArgs e) { bye.Stop(); bye.Dispose(); reallyExit = true; try { Close(); } catch { } };
            bye.Start();
        }

        // 開き直したあと、版が変わっていたら知らせる。
        private void ReportUpdateIfVersionChanged()
        {
            // A differing version is recorded at once. The update is announced only when a
            // previous version was stored, so a first run stays silent; for example, a stored 1.2
            // and a running 1.3 logs the change and shows a balloon once.
            string previous = services.Settings.LastRunVersion;
            if (previous != AppInfo.Version)
            {
                services.Settings.LastRunVersion = AppInfo.Version;
                try { services.Settings.Save(); } catch { }
                if (!string.IsNullOrEmpty(previous))
                {
                    Log.Write("v" + previous + " から v" + AppInfo.Version + " に更新されました。");
                    try { if (tray != null) { tray.ShowBalloonTip(5000, AppName, "v" + AppInfo.Version + " に更新しました。", ToolTipIcon.Info); } } catch { }
                }
            }
        }

        // 保存されたパスワードを読めないときの復旧。
        // はい＝パスワード無しに戻す。いいえ＝自分で入れ直す。
        private void RecoverUnreadablePassword()
        {
            // Builds its question from two facts. Whether only private networks may connect picks
            // the warning text, and whether a service listens decides whether clearing must also
            // be pushed to the service.
            bool strict = services.Settings.PrivateNetworksOnly;
            string openNote = strict
                ? "　［はい］　パスワード無しで受け付けます（社内LAN・VPNの中だけです）\n"
                : "　［はい］　パスワード無しで受け付けます\n　　　　　　【警告】このPCは接続元の制限を外してあります。\n　　　　　　パスワードを消すと、誰でも入れる状態になります。\n";
            bool running = ServiceOwnsTheListener();
            string state = running
                ? "読めないのは、この画面が持っている控えです。\n" +
                  "このPCは最高権限（サービス）で待ち受けているので、サービス側は今もパスワード付きで動いている可能性があります。\n" +
                  "［はい］を選ぶと、サービス側のパスワードも消えます。\n\n"
                : "そのため、いまこのPCは接続を1本も受け付けていません。\n" +
                  "（パスワード無しで開けてしまうほうが危ないので、断る側に倒しています）\n\n";
            DialogResult r = MessageBox.Show(this,
                "保存されたパスワードを読み取れません。\n\n" + state +
                "こうなるのは、設定を別のPCから持ってきた、Windowsのパスワードを変えた、\n" +
                "バックアップから戻した、といったときです。\n\n" +
                "※ 元のWindowsアカウントでサインインし直すと、そのまま読めることがあります。\n" +
                "　 ここで「はい」を選ぶと、保存されていたパスワードは消えて戻せません。\n\n" +
                "パスワード無しの状態に戻して、接続を受け付けるようにしますか？\n\n" +
                openNote +
                "　［いいえ］パスワードを自分で入れます（元のアカウントで開き直すのも可）",
                "パスワードを読み取れません",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Yes clears and saves the password and empties the box. It then pushes to the service
            // when one listens, or otherwise reports whether connections are accepted. No only
            // moves focus to the password box.
            if (r == DialogResult.Yes)
            {
                services.Settings.SetPassword("");
                services.Settings.Save();
                Log.Write("読み取れなかったパスワードを解除しました（パスワード無しに戻しました）。");
                if (myPasswordBox != null) { myPasswordBox.Text = ""; }
                if (running)
                {
                    // サービス側へも反映しないと、サービスは古い設定のまま残る
                    MessageBox.Show(this,
                        "パスワードを消しました。\n\nこのPCは最高権限（サービス）で待ち受けているので、続けてサービスへ反映します。確認画面が出たら［はい］を押してください。",
                        AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    PushSettingsToService();
                }
                else
                {
                    MessageBox.Show(this,
                        services.Settings.AcceptConnections
                            ? "パスワード無しの状態に戻しました。接続を受け付けます。"
                            : "パスワード無しの状態に戻しました。\n\nなお、このPCは［このPCへの接続を受け付ける］が外れているので、このままでは接続を受け付けません。",
                        AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                RefreshState();
            }
            else
            {
                if (myPasswordBox != null) { myPasswordBox.Focus(); }
            }
        }

        private void RefreshState()
        {
            // Runs first so that serviceSettingsStale is current for the choice below; it may show
            // a modal prompt.
            RefreshServiceSettingsFreshness();
            bool running = listener.IsRunning;
            bool waiting = listener.IsWaitingForPort;
            bool hasPassword = !string.IsNullOrEmpty(services.Settings.Password);
            // 1段目＝公開状態
            stateLabel.ForeColor = running ? Theme.Ok
                : waiting ? Theme.Warn : Color.Firebrick;
            string modeText = hasPassword ? "暗号化＋パスワード" : "暗号化のみ（パスワードなし）";
            int sessions = listener.Sessions.Length;

            // サービス運用のPCではサービスが待ち受けを持つ。このウィンドウの待ち受けは止まっているので、
            // サービスの状態で表示する
            string svcStatus = ServiceControl.StatusText();
            // While the window listener is stopped, the service status text decides the view:
            // "running" means the service serves, any other non-null status means it is pending or
            // stopped, and null means no service.
            bool servedByService = !running && (svcStatus == "実行中");
            bool servicePending = !running && svcStatus != null && svcStatus != "実行中";
            // When the service is involved, the port shown is the saved setting, because the
            // window listener's port is not in use.
            int shownPort = (servedByService || servicePending) ? services.Settings.Port : listener.Port;

            // サービス側も接続を受け付けていないと確かめられたときだけ、「公開していません」と言い切る
            bool closedConfirmed = true;
            if (servedByService || servicePending)
            {
                bool apiAvailable;
                bool published = ServiceControl.PublishedAcceptsConnections(out apiAvailable);
                // closedConfirmed stays true when no service is involved. With a service, it is
                // true only when the published service state could be read and says the service
                // refuses connections.
                closedConfirmed = apiAvailable && !published;
            }

            // Reset on each refresh, so a clickable state goes away as soon as its warning is no
            // longer shown.
            stateClickAction = StateClickNone;
            stateLabel.Cursor = Cursors.Default;
            // Messages are chosen by priority: unreadable settings file, settings not reaching the
            // service, not accepting (confirmed, then unconfirmed), unreadable password, service
            // serving, service pending or stopped, and finally the window listener's own state.
            if (services.Settings.Unreadable)
            {
                stateLabel.ForeColor = Color.Firebrick;
                stateLabel.Text = "⚠ 設定ファイルを読み取れませんでした — この画面での変更は保存されません（アプリを閉じて開き直してください）";
            }
            // 先に置く。サービスへ届いていない設定からは、待ち受けの状態を答えられない
            else if (serviceSettingsStale)
            {
                stateLabel.ForeColor = Color.Firebrick;
                stateLabel.Cursor = Cursors.Hand;
                stateClickAction = StateClickPush;
                stateLabel.Text = "⚠ 設定がサービスに届いていません — ここをクリックすると反映します";
            }
            else if (!services.Settings.AcceptConnections && closedConfirmed)
            {
                stateLabel.ForeColor = Theme.Muted;
                stateLabel.Text = "● このPCは公開していません（接続を受け付けていません）";
            }
            else if (!services.Settings.AcceptConnections)
            {
                stateLabel.ForeColor = Theme.Warn;
                stateLabel.Text = "● この画面では［接続を受け付けない］です（サービス側の状態は確認できていません）";
            }
            else if (services.Settings.PasswordUnreadable)
            {
                stateLabel.ForeColor = Color.Firebrick;
                // ここをクリックすると復旧の選択肢を出す
                stateLabel.Cursor = Cursors.Hand;
                stateClickAction = StateClickRecoverPassword;
                stateLabel.Text = "⚠ 保存されたパスワードを読み取れません — 接続を受け付けていません。ここをクリックすると直せます";
            }
            else if (servedByService)
            {
                stateLabel.Cursor = Cursors.Default;
                stateLabel.ForeColor = Theme.Ok;
                stateLabel.Text = string.Format("● サービスが待ち受け中   ポート {0}   ロック画面も操作できます", shownPort);
            }
            else if (servicePending)
            {
                if (svcStatus == "停止")
                {
                    stateLabel.ForeColor = Color.Firebrick;
                    stateLabel.Text = "● サービスが停止しています — このPCは接続を受け付けません（［最高権限］を選び直すと開き直せます）";
                }
                else
                {
                    stateLabel.ForeColor = Theme.Warn;
                    stateLabel.Text = "● サービスを起動しています（" + svcStatus + "）…";
                }
            }
            else
            {
                // While running, shows the port, the protection mode and the window session count.
                // Otherwise shows LastError, with a fallback text when it is null and the listener
                // isn't waiting for the port.
                stateLabel.Text = running ? string.Format("● 待ち受け中   ポート {0}   {1}   接続 {2} 件", listener.Port, modeText, sessions)
                    : waiting ? "● " + listener.LastError : "● 待ち受けできません: " + (listener.LastError ?? "不明");
            }

            // 接続方法の案内
            string chosenAddress = "<このPCのIP>";
            // Without a selected address, the hints keep a placeholder instead of an address.
            LocalAddress picked = addressList != null ? addressList.SelectedItem as LocalAddress : null;
            if (picked != null) { chosenAddress = picked.Address; }
            if (appHintLabel != null)
            {
                appHintLabel.Text = string.Format("相手も ClearRemote を起動し、［接続先 IP］に {0}、［ポート］に {1} を入れて［接　続］", chosenAddress, shownPort);
            }
            if (browserHintLabel != null)
            {
                // Browser access counts as on whenever a web password is set.
                bool browserOn = !string.IsNullOrEmpty(services.Settings.WebPassword);
                browserHintLabel.ForeColor = browserOn ? Theme.Ok : Color.Chocolate;
                browserHintLabel.Text = browserOn
                    ? string.Format("✓ 有効です。同じ LAN／VPN の中から  http://{0}:{1}/  を開いてください", chosenAddress, shownPort)
                    : "未設定です。上にブラウザ用パスワードを入れると有効になります（空欄のうちは拒否されます）";
            }
        }

        // ---------- ライセンス -----------------------------------------

        private void RefreshLicense()
        {
            // Points the bottom link at SiteUrl in every case. It then updates the register
            // button, the tooltip naming the license file in use, and the license line: Pro, load
            // problem, or free.
            if (licenseLabel == null) { return; }
            License license = Licensing.Current;
            linkTarget = SiteUrl;
            if (purchaseLink != null)
            {
                purchaseLink.Visible = true;
                purchaseLink.Text = "更新情報・サポート";
            }
            if (registerLicenseButton != null)
            {
                registerLicenseButton.Text = license.IsPro ? "ライセンスを変更" : "ライセンスを登録";
            }
            if (toolTips != null && licenseLabel != null)
            {
                toolTips.SetToolTip(licenseLabel,
                    string.IsNullOrEmpty(license.SourcePath)
                        ? "ライセンスファイルは見つかっていません。\n探す順番: exe と同じ場所 → %APPDATA%\\ClearRemote\n（最高権限モードのサービスは %ProgramData%\\ClearRemote を読みます）"
                        : "いま効いているライセンス:\n" + license.SourcePath + "\n\n置き場所は複数あり、先に見つかったものが使われます。\n" +
                          "探す順番: exe と同じ場所 → %APPDATA%\\ClearRemote\n（最高権限モードのサービスは %ProgramData%\\ClearRemote を読みます）");
            }

            // 2段目＝ライセンス状態
            if (license.IsPro)
            {
                licenseLabel.ForeColor = Theme.Ok;
                // Shows the licensee's name, or the email when the name is empty.
                licenseLabel.Text = string.Format("{0} — {1}  ／ 商用利用可・時間無制限・同時接続無制限",
                    license.KindLabel, string.IsNullOrEmpty(license.Name) ? license.Email : license.Name);
            }
            else if (license.Problem != null)
            {
                licenseLabel.ForeColor = Color.Firebrick;
                licenseLabel.Text = "ライセンスを読み込めません: " + license.Problem;
            }
            else
            {
                licenseLabel.ForeColor = Color.Chocolate;
                // The minutes come from License.FreeSessionLimit, truncated to a whole number; the
                // concurrent count is fixed at 1 here.
                licenseLabel.Text = string.Format("無料版 — 非商用利用のみ ／ 1セッション{0}分で切断 ／ 同時接続{1}台",
                    (int)License.FreeSessionLimit.TotalMinutes, 1);
            }
        }

        private void RegisterLicense()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "ライセンスファイルを選択";
                dialog.Filter = "ライセンスファイル (*.key)|*.key|すべてのファイル (*.*)|*.*";
                dialog.FileName = "license.key";
                // Nothing changes if the dialog is cancelled or License.Install returns an error.
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                string error;
                License installed = License.Install(dialog.FileName, out error);
                if (error != null)
                {
                    MessageBox.Show(this, "ライセンスを登録できませんでした。\n\n" + error + "\n\n購入時のメールに添付されたファイルをそのままお選びください。",
                        "ライセンス登録", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The new license takes effect in this process at once; a service needs its own
                // copy, handed over below.
                Licensing.Current = installed;
                RefreshLicense();
                string note = "";
                // ShareLicenceWithService returns false both when the copy fails and when no
                // license file is found in the search paths.
                if (ServiceControl.IsInstalled() && !ShareLicenceWithService())
                {
                    // サービスへ渡せないときは黙らない
                    note = "\n\nこのPCはサービス（最高権限）で動いていますが、サービス側へライセンスを渡せませんでした。［最高権限で起動］をもう一度押すと反映されます。";
                }
                MessageBox.Show(this, installed.KindLabel + " を登録しました。\n\n時間制限と同時接続数の制限が解除されます。" + note,
                    "ライセンス登録", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        #region 自動更新

        // force=true は「今すぐ確認」。reportWhenCurrent は手動のときだけ「最新版です」を出す。
        private void RunUpdateCheck(bool force, bool reportWhenCurrent)
        {
            // Checks the update folder. It either hands the update to a service that runs this
            // same exe, or stages the update and closes this process so the exe can be replaced.
            // force skips the wait for open sessions; reportWhenCurrent adds a status message when
            // nothing newer exists.
            if (IsDisposed) { return; }
            AppSettings settings = services.Settings;
            string folder = settings.EffectiveUpdateFolder;
            if (string.IsNullOrEmpty(folder))
            {
                SetUpdateStatus("更新フォルダが未設定です", Theme.Muted);
                return;
            }

            // サービスが同じ exe で動いているPCでは、ここで exe を書き換えない。入れ替えはサービスが行う。
            if (ServiceControl.StatusText() == "実行中" && ServiceControl.RunsFrom(Updater.CurrentExePath))
            {
                string message;
                // When the service accepts the update, this window closes shortly afterwards and
                // the status says so.
                bool handedOver = HandUpdateToService(folder, out message);
                SetUpdateStatus(message, handedOver ? Theme.Accent : Theme.Muted);
                if (handedOver) { StepAsideForServiceUpdate(); }
                return;
            }

            string error;
            UpdatePackage package = Updater.Check(folder, out error);
            if (error != null)
            {
                Log.Write(error);
                SetUpdateStatus(error, Theme.Danger);
                return;
            }
            if (package == null)
            {
                // Timer-driven checks stay silent when there is nothing newer; a manual check
                // tells an up-to-date folder apart from one without a manifest.
                if (!reportWhenCurrent) { return; }
                if (Updater.HasManifest(folder))
                {
                    SetUpdateStatus("最新版です（v" + AppInfo.Version + "）", Theme.Ok);
                }
                else
                {
                    SetUpdateStatus("このフォルダに更新ファイルはありません。配布元のフォルダを指定してください。", Theme.Muted);
                }
                return;
            }

            // Non-forced checks wait while window or browser sessions are open; service-held
            // sessions are not counted here.
            if (!force && listener.Sessions.Length + listener.WebSessions.Length > 0)
            {
                SetUpdateStatus("v" + package.Version + " があります。接続が終わってから適用します。", Theme.Warn);
                return;
            }

            // 自分で入れ替えられる置き方かを確かめる
            string why;
            if (!Updater.CanSelfUpdate(out why))
            {
                string msg = "v" + package.Version + " があります。" + why;
                Log.Write(msg);
                SetUpdateStatus(msg, Theme.Warn);
                return;
            }

            SetUpdateStatus("v" + package.Version + " に更新しています…", Theme.Accent);
            UpdateResult result = Updater.StageAndLaunch(package, out why);
            if (result == UpdateResult.NotReady)
            {
                SetUpdateStatus(why, Theme.Warn);
                // 次の確認を3分後に早める（確認のたびに30分へ戻る）
                if (updateTimer != null) { updateTimer.Interval = 180000; }
                return;
            }
            if (result == UpdateResult.Failed)
            {
                Log.Write(why);
                SetUpdateStatus(why, Theme.Danger);
                return;
            }

            // Reaching here means StageAndLaunch returned neither NotReady nor Failed, so the
            // process closes for the swap.
            reallyExit = true;   // 自分を置き換えるため閉じる
            Close();
        }

        // 更新に向いた置き方になっているかを示す
        private void RefreshUpdateArrangement()
        {
            // Three states: a setup that can't update itself, an update folder equal to the start
            // folder, or the recommended setup.
            if (updateArrangementLabel == null) { return; }
            string why;
            if (!Updater.CanSelfUpdate(out why))
            {
                updateArrangementLabel.ForeColor = Theme.Warn;
                updateArrangementLabel.Text = "▲ このPCは共有フォルダ上の exe を直接起動しています。上の手順にしてください。";
                return;
            }
            string folder = services.Settings.EffectiveUpdateFolder;
            string folderPath = (folder ?? "").TrimEnd('\\');
            // Same comparison as the folder box: case-insensitive, with trailing backslashes
            // removed.
            bool isDefault = string.Equals(folderPath, (Updater.DefaultFolder ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (isDefault)
            {
                updateArrangementLabel.ForeColor = Theme.Muted;
                updateArrangementLabel.Text = "・更新フォルダが起動元と同じです。配布元の共有フォルダを指定してください。";
                return;
            }
            updateArrangementLabel.ForeColor = Theme.Ok;
            updateArrangementLabel.Text = "✓ このPCはこの構成になっています。";
        }

        // 遠隔操作中はUACの確認画面を押せないので、昇格が要る操作の前に知らせる
        private bool ConfirmUacIsReachable()
        {
            // Asks only when this process isn't elevated and the window listener has sessions;
            // service-held sessions don't trigger the question.
            if (RunningElevated()) { return true; }
            if (listener.Sessions.Length == 0) { return true; }
            return MessageBox.Show(this,
                "この操作にはWindowsの「ユーザーアカウント制御(UAC)」の確認が必要です。\n\n" +
                "UACの確認画面は遠隔操作からは見えず、クリックもできません。" +
                "いま遠隔から操作している場合、この先で画面が止まったように見えます。\n\n" +
                "次のいずれかで確認画面を押してください。\n" +
                "・このPCの前にいる方に押してもらう\n" +
                "・Chromeリモートデスクトップなど他の遠隔操作ツールから押す\n\n" +
                "続けますか？",
                "UACの確認が必要です", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
        }

        /// <summary>
        /// System installs the service, first quietly removing the elevated logon task when no
        /// service exists yet. Administrator and User remove any service, then create the task or
        /// quietly remove it.
        /// </summary>
        private void SetPrivilegeMode(PrivilegeMode mode)
        {
            if (!ConfirmUacIsReachable()) { return; }
            bool wasService = ServiceControl.IsInstalled();
            if (mode == PrivilegeMode.System)
            {
                // サービスと管理者タスクが両方あると二重に起動するので、タスクは外しておく
                if (!wasService) { SetElevatedAutoStart(false, true); }
                SetServiceMode(true);
                return;
            }
            if (wasService) { SetServiceMode(false); }
            if (mode == PrivilegeMode.Administrator)
            {
                SetElevatedAutoStart(true);
            }
            else
            {
                SetElevatedAutoStart(false, true);
            }
        }

        // ---------- サービス（最高権限モード） ---------------------------
        // 公開するなら、このPCは待ち受け中に遠隔から操作できるべきなので、登録したら起動まで済ませる。

        private void SetServiceMode(bool install)
        {
            // Installs or removes the service through a hidden, elevated cmd.exe running
            // ServiceControl's command. It waits for the command and for the service to settle,
            // then judges success by the status text rather than the exit code.
            string exePath = Updater.CurrentExePath;
            if (string.IsNullOrEmpty(exePath))
            {
                MessageBox.Show(this, "実行ファイルの場所を特定できませんでした。", "サービス", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (install)
            {
                // サービスはサインイン前から SYSTEM で動くため、その時点で確実に読める場所の exe でなければ登録しない
                string blockedReason = ServiceControl.WhyExeCannotBeAService(exePath);
                // Installation is refused when ServiceControl reports the exe's location as
                // unusable for a service; removal has no such check.
                if (blockedReason != null)
                {
                    MessageBox.Show(this, blockedReason + "\n\nこのPCのローカルディスク（例: C:\\ClearRemote）にコピーしてから登録してください。\n\n"
                        + "サービスはサインインより前、Windows の起動直後から動きます。そのときに確実に存在する場所である必要があります。",
                        "サービス", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // Removal with no service installed only refreshes the view and asks for no elevation.
            if (!install && !ServiceControl.IsInstalled())
            {
                RefreshPrivilegeState();
                return;
            }

            // 登録の前に、設定とライセンスをサービス用フォルダへ渡す
            if (install && !CopySettingsForService()) { return; }

            string script = install ? ServiceControl.InstallCommand(exePath) : ServiceControl.UninstallCommand();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", script);
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process process = Process.Start(psi);
                process.WaitForExit(60000);
                // Waits at most 60 s for cmd.exe, then 1.5 s more before reading the service
                // status.
                Thread.Sleep(1500);
                RefreshPrivilegeState();

                string after = ServiceControl.StatusText();
                if (install)
                {
                    // Success means the status text reads "running" after the wait. On success,
                    // listening may be opened for the operated role, window sessions are told and
                    // dropped, and the window listener stops so the service can take the port.
                    if (after == "実行中")
                    {
                        Log.Write("サービスとして登録しました。");
                        OpenListeningForOperatedRole();
                        HostSession[] ongoing = listener.Sessions;
                        if (ongoing.Length > 0)
                        {
                            foreach (HostSession session in ongoing)
                            {
                                session.Notice("最高権限（サービス）に切り替えたため、いったん切断します。同じアドレスにもう一度接続してください。以降はロック画面やUACの確認画面も操作できます。");
                            }
                            Thread.Sleep(400);
                        }
                        listener.Stop();
                        RefreshState();
                        MessageBox.Show(this,
                            "サービスとして登録しました。\n\n" +
                            "これ以降は、このPCがロックされていても遠隔から操作できます。\n" +
                            "Windows Update で勝手に再起動されても、サインイン画面から入れます。\n\n" +
                            "待ち受けはサービスが行うので、このウィンドウは閉じてかまいません。",
                            "サービス", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(this, "サービスを登録できませんでした" + (after == null ? "。" : "（状態: " + after + "）。"),
                            "サービス", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    Log.Write("サービスを解除しました。");
                    // After removal, the window listener is started again if it isn't running.
                    if (!listener.IsRunning) { listener.Start(services.Settings.Port); }
                    RefreshState();
                    MessageBox.Show(this, "サービスを解除しました。待ち受けはこのアプリが行います。",
                        "サービス", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show(this, "管理者の確認がキャンセルされたため、実行できませんでした。", "サービス", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "実行できませんでした: " + ex.Message, "サービス", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // 登録したライセンスをサービス用フォルダにも置く
        private bool ShareLicenceWithService()
        {
            // Copies the first license file that exists, in License.SearchPaths order, to
            // license.key in the service's shared folder, overwriting it. If that first file
            // already is that target, nothing is copied and true is returned.
            try
            {
                string folder = ServiceControl.SharedFolder;
                foreach (string path in License.SearchPaths())
                {
                    if (File.Exists(path))
                    {
                        string target = Path.Combine(folder, "license.key");
                        if (string.Equals(path, target, StringComparison.OrdinalIgnoreCase)) { return true; }
                        File.Copy(path, target, true);
                        return true;
                    }
                }
                return false;   // 渡すものがない（無料版）
            }
            catch (Exception ex)
            {
                Log.Write("サービス用フォルダへライセンスを渡せませんでした: " + ex.Message);
                return false;
            }
        }

        // 設定とライセンスをサービス用フォルダへ渡す。SYSTEM はこの画面とは別の場所の設定を読むため。
        // 書けなかったときも止めない（昇格側で書き直す）。
        private bool CopySettingsForService()
        {
            // Saves the user settings, writes a copy into the service's shared folder, and copies
            // the first license found there when it differs. It returns true on every path, so
            // installation goes on and a write error only leaves a log line.
            string folder = ServiceControl.SharedFolder;
            string firstError = null;
            try
            {
                services.Settings.Save();
                Directory.CreateDirectory(folder);
                services.Settings.SaveTo(folder, true);
            }
            catch (Exception ex)
            {
                firstError = ex.Message;
            }
            try
            {
                foreach (string path in License.SearchPaths())
                {
                    if (File.Exists(path))
                    {
                        string target = Path.Combine(folder, "license.key");
                        // Copied when the target doesn't exist or SameFile says it differs.
                        if (!File.Exists(target) || !SameFile(path, target)) { File.Copy(path, target, true); }
                        break;
                    }
                }
            }
            catch (Exception ex) { if (firstError == null) { firstError = ex.Message; } }
            if (firstError == null) { return true; }

            Log.Write("サービス用フォルダへ書けませんでした。昇格側で書き直します: " + firstError);
            return true;
        }

        private static bool SameFile(string a, string b)
        {
            // Equal only when the lengths match and the text contents are equal; any read error
            // counts as different, which leads to a copy.
            try { return new FileInfo(a).Length == new FileInfo(b).Length && File.ReadAllText(a) == File.ReadAllText(b); }
            catch { return false; }
        }

        private static bool RunningElevated()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    // True when the current token is in the Administrators role. Under UAC, a
                    // non-elevated token of an admin account is not, so this reflects elevation;
                    // errors count as not elevated.
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        // サービス側のログの末尾を、この窓のログに並べる
        private void AppendServiceLog()
        {
            try
            {
                string path = Path.Combine(ServiceControl.SharedFolder, "agent.log");
                if (!File.Exists(path)) { return; }
                List<string> all = new List<string>();

                using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(s, System.Text.Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        all.Add(line);
                        if (all.Count > 40) { all.RemoveAt(0); }
                    }
                }
                if (all.Count == 0) { return; }
                AppendLog("---- サービス側のログ (" + path + ") ----");
                foreach (string line in all) { AppendLog(line); }
                AppendLog("---- サービス側のログ ここまで ----");
            }
            catch {
            }
        }

        // サービスのログから、ロック画面に届いているかを読み取る
        private static string ServiceProtectedDesktopAnswer()
        {
            // Uses the last log line containing the "[Winlogon:" marker: if it contains the
            // success phrase, the positive text is returned, otherwise the warning. Returns null
            // when the log or such a line doesn't exist, or when reading fails.
            try
            {
                string path = Path.Combine(ServiceControl.SharedFolder, "agent.log");
                if (!File.Exists(path)) { return null; }
                string last = null;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.IndexOf("[Winlogon:", StringComparison.Ordinal) >= 0) { last = line; }
                    }
                }
                if (last == null) { return null; }
                return last.IndexOf("アクセスできます", StringComparison.Ordinal) >= 0
                    ? "ロック画面・UAC画面も操作できます"
                    : "ロック画面には届いていません（agent.log を確認してください）";
            }
            catch { return null; }
        }

        /// <summary>
        /// Four states, from the service status and elevation: service running, service installed
        /// but not running, elevated without a service, and neither.
        /// </summary>
        private void RefreshPrivilegeState()
        {
            if (privilegeLabel == null) { return; }
            string status = ServiceControl.StatusText();
            if (status == "実行中")
            {
                privilegeLabel.ForeColor = Theme.Ok;
                privilegeLabel.Text = "✓ サービスとして動作中";
                // Falls back to the general text when the service log gives no answer.
                privilegeNote.Text = ServiceProtectedDesktopAnswer() ?? "ロック画面も操作できます";
                toolTips.SetToolTip(privilegeLabel, "SYSTEM権限のサービスが待ち受けています。詳細は " + ServiceControl.SharedFolder + "\\agent.log をご覧ください。");
            }
            else if (status != null)
            {
                privilegeLabel.ForeColor = Theme.Warn;
                privilegeLabel.Text = "▲ サービスは登録済みですが " + status;
                privilegeNote.Text = "サービスを開始してください";
            }
            else if (RunningElevated())
            {
                privilegeLabel.ForeColor = Theme.Ok;
                privilegeLabel.Text = "✓ 管理者として実行中";
                privilegeNote.Text = "";
                toolTips.SetToolTip(privilegeLabel, "管理者権限で動くアプリ（業務システムやタスクマネージャ）も遠隔から操作できます。ロック画面とUACの確認画面だけは操作できません。");
            }
            else
            {
                privilegeLabel.ForeColor = Theme.Warn;
                privilegeLabel.Text = "▲ 通常権限で実行中";
                privilegeNote.Text = "管理者権限のアプリを操作できません";
                toolTips.SetToolTip(privilegeLabel, "業務システムやタスクマネージャなど管理者権限で動くアプリが前面に出ると、遠隔操作が全部効かなくなります。下のボタンで解消できます。");
            }
        }

        // 管理者権限での起動：通常の自動起動（Run）では管理者で起動しないため、
        // タスクスケジューラに「最上位の特権で実行」として登録する
        private const string ElevatedTaskName = "ClearRemote (管理者)";

        /// <summary>
        /// The plain overload reports failures to the user.
        /// </summary>
        private void SetElevatedAutoStart(bool on)
        {
            SetElevatedAutoStart(on, false);
        }

        // タスクの登録状況。schtasks の /Delete はタスクが無いとエラーになるので、先に確かめる
        private static bool ElevatedTaskExists()
        {
            // Asks schtasks whether the task exists; exit code 0 means yes. If the process hasn't
            // exited within 15 s, reading ExitCode throws and the catch returns false.
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe",
                    "/Query /TN \"" + ElevatedTaskName + "\"");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                Process process = Process.Start(psi);
                process.StandardOutput.ReadToEnd();   // 読まずに待つとバッファが詰まる場合がある
                process.StandardError.ReadToEnd();
                process.WaitForExit(15000);
                return process.ExitCode == 0;
            }
            catch { return false; }
        }

        // quiet：失敗しても知らせない（切り替えのついでの解除）
        private void SetElevatedAutoStart(bool on, bool quiet)
        {
            // Removing a task that doesn't exist is skipped, since schtasks would report an error.
            if (!on && !ElevatedTaskExists()) { RefreshPrivilegeState(); return; }
            string exePath = Updater.CurrentExePath;
            if (string.IsNullOrEmpty(exePath))
            {
                MessageBox.Show(this, "実行ファイルの場所を特定できませんでした。", "管理者で起動", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // With window sessions open, the user must confirm first, because the UAC prompt can't
            // be answered remotely.
            if (listener.Sessions.Length > 0 &&
                MessageBox.Show(this,
                    "この設定には、このPC上での管理者の確認（UAC）が必要です。\n\n" +
                    "UACの確認画面はリモートからは見えず、操作もできません。\n" +
                    "このPCの前にいる方に操作してもらってください。\n\n続行しますか？",
                    "管理者で起動", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }

            // The task runs the exe at logon with the highest privileges. The path is wrapped in
            // escaped quotes so it stays one command inside the /TR value, as in /TR
            // "\"C:\App\x.exe\"". /F replaces an existing task of the same name.
            string arguments = on
                ? "/Create /TN \"" + ElevatedTaskName + "\" /TR \"\\\"" + exePath + "\\\"\" /SC ONLOGON /RL HIGHEST /F"
                : "/Delete /TN \"" + ElevatedTaskName + "\" /F";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", arguments);
                psi.UseShellExecute = true;
                psi.Verb = "runas";   // 昇格して実行する
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process process = Process.Start(psi);
                process.WaitForExit(30000);
                // A non-zero exit is reported unless quiet is set, in which case the view is only
                // refreshed.
                if (process.ExitCode != 0)
                {
                    if (quiet)
                    {
                        RefreshPrivilegeState();
                        return;
                    }
                    string verb = on ? "登録" : "解除";
                    MessageBox.Show(this, "設定の" + verb + "に失敗しました（コード " + process.ExitCode + "）。",
                        "管理者で起動", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // After the task is created, the plain Run autostart is turned off. Clearing
                // autoStartCheck also fires its MakeToggle handler, which saves again.
                if (on)
                {
                    // 通常の自動起動は外す（管理者で起動すれば十分）
                    services.Settings.StartWithWindows = false;
                    services.Settings.Save();
                    SetAutoStart(false);
                    if (autoStartCheck != null) { autoStartCheck.Checked = false; }
                    Log.Write("管理者として自動起動するように設定しました。");

                    // May open listening, as the service route does, then offers to restart
                    // elevated now: StartTaskOnExit is set and reallyExit lets the form close.
                    OpenListeningForOperatedRole();

                    string next = "設定しました。次回サインインからは管理者として起動します。\n\nいますぐ切り替えますか？ ClearRemote を管理者として起動し直します。\n"
                        + (listener.Sessions.Length > 0 ? "※ 接続中のセッションはいったん切れます。切れたら接続し直してください。\n" : "")
                        + "\n（UACの確認画面とロック画面だけは、Windowsの保護によりどの遠隔操作ソフトでも操作できません）";
                    if (MessageBox.Show(this, next,
                        "管理者で起動", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // 終了したあと、管理者版をタスクから起動する
                        Program.StartTaskOnExit = ElevatedTaskName;
                        Log.Write("管理者として起動し直します。");
                        reallyExit = true;
                        Close();
                        return;
                    }
                }
                else
                {
                    Log.Write("管理者としての自動起動を解除しました。");
                    MessageBox.Show(this, "解除しました。次回サインインからは通常権限で起動します。",
                        "管理者で起動", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show(this, "管理者の確認がキャンセルされたため、設定できませんでした。",
                    "管理者で起動", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "設定できませんでした: " + ex.Message, "管理者で起動", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // サービスで動いているPCの更新：入れ替えはサービスに任せ、窓側はいったん閉じる。
        private bool HandUpdateToService(string folder, out string message)
        {
            // Returns true only when a newer package was staged for the service; every other
            // outcome returns false along with the status message to show.
            string error;
            UpdatePackage package = Updater.Check(folder, out error);
            if (error != null) { message = error; return false; }
            if (package == null)
            {
                message = Updater.HasManifest(folder)
                    ? "最新版です（" + AppInfo.Display + "・サービスで動作中）"
                    : "このフォルダに更新ファイルはありません。配布元のフォルダを指定してください。";
                return false;
            }

            // 直前に同じ版の入れ替えに失敗していたら、繰り返さない
            string lastError = RecentServiceUpdateFailure(package.Version);
            // A failure of the same version within the last 30 minutes stops the hand-over, so a
            // failing update isn't handed over again and again.
            if (lastError != null) { message = lastError; return false; }

            string stageError;
            if (!Updater.StageForService(package, folder, out stageError))
            {
                message = "サービスへ渡せませんでした: " + stageError;
                return false;
            }
            Log.Write("v" + package.Version + " をサービスへ引き渡しました。");
            message = "v" + package.Version + " に入れ替えています…（この画面はいったん閉じ、自動で開き直します）";
            return true;
        }

        // 読み取り専用でも上書きできるよう、属性を外してから置き換える
        private static void CopyOver(string from, string to)
        {
            if (File.Exists(to))
            {
                try { File.SetAttributes(to, FileAttributes.Normal); } catch { }
                File.Delete(to);
            }
            File.Copy(from, to);
            try { File.SetAttributes(to, FileAttributes.Normal); } catch { }
        }

        /// <summary>
        /// Null when Updater reports no failure for this version within 30 minutes; otherwise a
        /// message that includes the reason.
        /// </summary>
        private string RecentServiceUpdateFailure(Version version)
        {
            string reason;
            if (!Updater.ServiceUpdateRecentlyFailed(version, TimeSpan.FromMinutes(30), out reason))
            {
                return null;
            }
            return "v" + version + " の入れ替えに失敗しています（" + reason + "）。ClearRemote を一度終了してから、もう一度お試しください。";
        }

        // 入れ替えはサービスに任せ、窓は少し待ってから閉じる
        private void StepAsideForServiceUpdate()
        {
            // Closes the window 1.5 s after the hand-over, leaving the status visible until then;
            // reallyExit lets the close through.
            System.Windows.Forms.Timer bye = new System.Windows.Forms.Timer();
            bye.Interval = 1500;
            bye.Tick += delegate(object sender, EventArgs e) { bye.Stop(); reallyExit = true; Close(); };
            bye.Start();
        }

        #endregion

        private void SetUpdateStatus(string text, Color color)
        {
            // Ignored when the label doesn't exist yet or is already disposed.
            if (updateStatusLabel == null || updateStatusLabel.IsDisposed) { return; }
            updateStatusLabel.ForeColor = color;
            updateStatusLabel.Text = text;
        }

        /// <summary>
        /// Raised from listener code, possibly off the UI thread, so the rebuild is posted; a form
        /// that is closing ignores it.
        /// </summary>
        private void OnSessionsChanged()
        {
            // UI スレッドで一覧を作り直す
            if (IsDisposed) { return; }
            try { BeginInvoke((Action)RefreshSessions); }
            catch (InvalidOperationException) { /* close-race */ }
        }

        // 互いに映し合う接続を片方から抜ける：窓側・サービス側の両方の接続を止める。
        private void DisconnectIncomingByAddress(string address)
        {
            // Stops every window session from this address, using an exact string match on the
            // endpoint's address. When a service is installed, it also writes a disconnect request
            // to it, whether or not the service holds such a session. The counts are logged.
            if (string.IsNullOrEmpty(address)) { return; }

            int stopped = 0;
            foreach (HostSession session in listener.Sessions)
            {
                if (NetInfo.AddressOf(session.RemoteEndpoint) == address) { session.Stop(); stopped++; }
            }
            bool viaService = ServiceControl.IsInstalled();
            if (viaService) { AskAgentToDisconnect(address); }
            Log.Write(string.Format("合せ鏡から抜けるため、{0} からの接続も切ります（窓側 {1} 件{2}）",
                address, stopped, viaService ? "＋サービスへ依頼" : ""));
        }

        // サービスが受け持っている接続の切断は、依頼ファイルを書いてサービスに頼む
        private void AskAgentToDisconnect(string endpoint)
        {
            // Writes the endpoint as the whole content of AgentMode.DisconnectFile, creating its
            // folder first; failures are logged and shown.
            try
            {
                string path = AgentMode.DisconnectFile;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, endpoint, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.Write("切断を依頼できませんでした: " + ex.Message);
                MessageBox.Show(this, "切断を依頼できませんでした。\n\n" + ex.Message +
                    "\n\nこの接続はサービス（最高権限）が受け持っているため、この画面から直接は切れません。",
                    "切断", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // サービスが受け持っている接続の一覧。一覧は AgentMode.SessionsFile
        private IEnumerable<ListViewItem> AgentSessionRows()
        {
            // Reads AgentMode.SessionsFile: one tab-separated line per service-held connection,
            // with endpoint, start time in round-trip format, fps, bytes sent, quality and
            // protection. Lines with fewer than six fields or a bad time are skipped, and an
            // unparsable byte count shows as 0.0 MB. On any error, the rows read so far are
            // returned.
            List<ListViewItem> rows = new List<ListViewItem>();
            try
            {
                if (!ServiceControl.IsInstalled()) { return rows; }
                string path = AgentMode.SessionsFile;
                if (!File.Exists(path)) { return rows; }

                foreach (string line in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    if (f.Length < 6) { continue; }
                    DateTime startedUtc;
                    if (!DateTime.TryParse(f[1], null, System.Globalization.DateTimeStyles.RoundtripKind, out startedUtc)) { continue; }
                    long sent; long.TryParse(f[3], out sent);
                    TimeSpan elapsed = DateTime.UtcNow - startedUtc;
                    // A start time later than now, for example from clock differences, shows as
                    // 00:00 instead of a negative time.
                    if (elapsed < TimeSpan.Zero) { elapsed = TimeSpan.Zero; }

                    ListViewItem row = new ListViewItem(f[0]);   // 接続元
                    row.SubItems.Add(string.Format("{0:00}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds));
                    row.SubItems.Add(f[2]);                      // fps
                    // For example, 5,242,880 bytes shows as 5.0 MB.
                    row.SubItems.Add((sent / 1024.0 / 1024.0).ToString("F1") + " MB");
                    row.SubItems.Add(f[4]);                      // 画質
                    // Protection: "web" means plain HTTP, "1" means encryption with
                    // authentication, and any other value means encryption only.
                    row.SubItems.Add(f[5] == "web" ? "平文HTTP" : (f[5] == "1" ? "暗号化+認証" : "暗号化"));
                    // The endpoint string as Tag tells the disconnect button to send a request to
                    // the service.
                    row.Tag = f[0];                              // 切断の依頼に使うアドレス
                    rows.Add(row);
                }
            }
            catch { }   // 次のティックに丸ごとやり直す
            return rows;
        }

        /// <summary>
        /// Rebuilds the list from the window listener's native and browser sessions plus the
        /// service rows, restores the previous selection, updates the tray icon, and ends with
        /// RefreshState.
        /// </summary>
        private void RefreshSessions()
        {
            if (IsDisposed) { return; }
            HostSession[] sessions = listener.Sessions;
            // 作り直しても、選んでいた行は選んだままにする
            List<string> selectedKeys = new List<string>();
            // The selection is remembered by each row's first-column text, so every row with that
            // endpoint text is selected again.
            foreach (ListViewItem chosen in sessionList.SelectedItems) { selectedKeys.Add(chosen.Text); }
            sessionList.BeginUpdate();
            sessionList.Items.Clear();
            foreach (HostSession session in sessions)
            {
                TimeSpan elapsed = DateTime.UtcNow - session.StartedAtUtc;
                ListViewItem row = new ListViewItem(session.RemoteEndpoint);
                // Minutes are total minutes, not wrapped at the hour, so 3725 s shows as 62:05.
                row.SubItems.Add(string.Format("{0:00}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds));
                row.SubItems.Add(session.Fps.ToString());
                row.SubItems.Add((session.BytesSent / 1024.0 / 1024.0).ToString("F1") + " MB");
                row.SubItems.Add(session.QualityLabel);
                row.SubItems.Add(session.PasswordProtected ? "暗号化+認証" : "暗号化");
                row.Tag = session;
                sessionList.Items.Add(row);
            }
            WebSession[] webSessions = listener.WebSessions;
            foreach (WebSession web in webSessions)
            {
                TimeSpan elapsed = DateTime.UtcNow - web.StartedAtUtc;
                ListViewItem row = new ListViewItem(web.RemoteEndpoint);
                row.SubItems.Add(string.Format("{0:00}:{1:00}", (int)elapsed.TotalMinutes, elapsed.Seconds));
                // Browser rows have no fps value and always show plain HTTP as their protection.
                row.SubItems.Add("-");
                row.SubItems.Add((web.BytesSent / 1024.0 / 1024.0).ToString("F1") + " MB");
                row.SubItems.Add("ブラウザ");
                row.SubItems.Add("平文HTTP");
                row.Tag = web;
                sessionList.Items.Add(row);
            }
            int agentRows = 0;
            foreach (ListViewItem row in AgentSessionRows()) { sessionList.Items.Add(row); agentRows++; }
            foreach (ListViewItem row in sessionList.Items) { if (selectedKeys.Contains(row.Text)) { row.Selected = true; } }
            sessionList.EndUpdate();
            // The total includes service-held rows, so the tray shows "connected" even when the
            // window listener itself has no sessions.
            int total = sessions.Length + webSessions.Length + agentRows;
            if (tray != null)
            {
                tray.Icon = total > 0 ? activeIcon : idleIcon;
                tray.Text = total > 0 ? "ClearRemote - " + total + " 件接続中" : "ClearRemote - 待ち受け中";
            }
            RefreshState();
        }

        // ---------- クリップボード（接続先から届いたもの） ----------

        // 画像は最新のものだけを反映する
        private void ApplyClipboardImageFromRemote(byte[] png)
        {
            // Called from the network side. Images that arrive before the UI thread runs replace
            // each other, so three quick copies lead to one post and one apply of the third image.
            if (IsDisposed || clipboard == null) { return; }
            lock (remoteImageGate)
            {
                pendingRemoteImage = png;              // 最新の画像だけを残す
                if (remoteImageQueued) { return; }     // UIスレッドへの依頼は1つだけ積む
                remoteImageQueued = true;
            }
            try
            {
                BeginInvoke((Action)delegate()
                {
                    byte[] image;
                    lock (remoteImageGate)
                    {
                        image = pendingRemoteImage;
                        pendingRemoteImage = null;
                        remoteImageQueued = false;
                    }
                    if (image != null && clipboard != null) { clipboard.ApplyRemoteImage(image); }
                });
            }
            catch (InvalidOperationException)
            {
                // If posting fails, the pending image is dropped and the flag cleared, so a later
                // image can post again.
                lock (remoteImageGate) { pendingRemoteImage = null; remoteImageQueued = false; }
            }
        }

        /// <summary>
        /// Each text is posted and applied on the UI thread in arrival order; unlike images, texts
        /// are not merged.
        /// </summary>
        private void ApplyClipboardFromRemote(string text)
        {
            if (IsDisposed || clipboard == null) { return; }
            try { BeginInvoke((Action)delegate() { clipboard.ApplyRemoteText(text); }); }
            catch (InvalidOperationException) { /* close-race */ }
        }

        // ---------- ログ -----------------------------------------------

        private void OnLogWritten(string line)
        {
            // Log lines may come from any thread, so they are posted to the UI thread.
            if (IsDisposed) { return; }
            try { BeginInvoke((Action)delegate() { AppendLog(line); }); }
            catch (InvalidOperationException) { /* close-race */ }
        }

        private void AppendLog(string line)
        {
            if (logBox == null || logBox.IsDisposed) { return; }
            // Past 400 lines, the box is emptied and starts again with the new line.
            if (logBox.Lines.Length > 400) { logBox.Clear(); }
            logBox.AppendText(line + Environment.NewLine);
        }

        private static void SetAutoStart(bool on)
        {
            try
            {
                // Uses the current user's Run key; if the key can't be opened, nothing is written
                // or logged.
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (run == null) { return; }
                    if (on)
                    {
                        // The Run value is named after AppName and starts the exe with
                        // -tray. Deleting with throwOnMissing false makes turning it off work even
                        // when the value is absent.
                        run.SetValue(AppName, "\"" + Application.ExecutablePath + "\" -tray");
                    }
                    else
                    {
                        run.DeleteValue(AppName, false);
                    }
                }
                Log.Write(on ? "自動起動を有効にしました" : "自動起動を無効にしました");
            }
            catch (Exception ex)
            {
                Log.Write("自動起動の設定に失敗: " + ex.Message);
            }
        }

        // ---------- ファイアウォール（「ファイアウォールに登録」） --

        // このPCで待ち受けに使っているプログラム。サービス運用なら、待ち受けているのはサービスなので規則もサービスを指す
        private static string ListeningExePath()
        {
            // With an installed service whose exe path exists, that path is returned; otherwise,
            // this process's exe.
            if (ServiceControl.IsInstalled())
            {
                string fromService = ServiceControl.ServiceExePath();
                if (!string.IsNullOrEmpty(fromService) && File.Exists(fromService)) { return fromService; }
            }
            return Application.ExecutablePath;
        }

        // 登録済みの規則があるか、いま待ち受けている exe を指しているかを調べる。
        // netsh の規則表示は環境の言語で出力される
        private static bool ReadFirewallRule(out bool exists, out bool namesTheListener)
        {
            // Returns false only when netsh couldn't be run or didn't exit within 10 s. exists
            // comes from the exit code. namesTheListener stays true when there is no rule or no
            // path to compare; otherwise it is true when either decoding contains the listener's
            // path.
            exists = false;
            namesTheListener = true;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"" + AppName + "\" verbose");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                // 出力の文字コードが環境で違うので、バイト列で受けて両方の読み方で探す
                byte[] raw;
                using (Process p = Process.Start(psi))
                {
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        // Standard output is read to the end before WaitForExit, as raw bytes, so
                        // it can be decoded twice.
                        p.StandardOutput.BaseStream.CopyTo(buffer);
                        raw = buffer.ToArray();
                    }
                    if (!p.WaitForExit(10000)) { return false; }
                    exists = p.ExitCode == 0;
                }
                if (!exists) { return true; }

                string wanted = ListeningExePath();
                if (string.IsNullOrEmpty(wanted)) { return true; }   // 比べる相手がない
                string text = System.Text.Encoding.UTF8.GetString(raw);
                // Encoding.Default, which on .NET Framework is the system ANSI code page, is the
                // second decoding tried besides UTF-8.
                string otherCodePage = System.Text.Encoding.Default.GetString(raw);
                namesTheListener = text.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0
                    || otherCodePage.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The first call queries and caches the list and the could-check flag; later calls reuse
        /// both.
        /// </summary>
        private string[] OtherFirewalls()
        {
            if (otherFirewalls == null)
            {
                otherFirewalls = SecurityProducts.OtherFirewalls(out otherFirewallsCouldCheck);
            }
            return otherFirewalls;
        }

        private string[] OtherAntiVirus()
        {
            if (otherAntiVirus == null)
            {
                bool couldCheck;
                otherAntiVirus = SecurityProducts.OtherAntiVirus(out couldCheck);
            }
            return otherAntiVirus;
        }

        // 他社のファイアウォールやウイルス対策ソフトが動いているときの案内文
        private string OtherFirewallNotice(string exe)
        {
            // Chooses extra text for the firewall message. With no other firewall: a note about an
            // antivirus if one is found, a general caution if the firewall check couldn't run, or
            // nothing. With one: a header naming the first product, followed by either a detailed
            // guide or a request to allow the exe.
            string[] others = OtherFirewalls();

            // 他社のファイアウォールが見つからなくても、ウイルス対策ソフトが通信を止めることがある
            if (others.Length == 0)
            {
                string[] antiVirus = OtherAntiVirus();
                if (antiVirus.Length > 0)
                {
                    return "\n\n" +
                        "【ご参考】このPCでは「" + antiVirus[0] + "」が動いています。\n" +
                        "製品によっては、ウイルス対策ソフトが通信も止めます。\n" +
                        "もしつながらないときは、そちらの設定で ClearRemote の\n" +
                        "受信（着信）を許可してください。";
                }
                return otherFirewallsCouldCheck ? "" : "\n\n" +
                    "【ご注意】このPCに他社のセキュリティソフトが入っている場合は、そちらのファイアウォールでも、同じプログラムの受信を許可する必要があります。";
            }

            string name = others[0];
            string head = "\n\n" +
                "────────────────────────\n" +
                "【このPCには、ファイアウォールが2つあります】\n" +
                "\n" +
                "Windows のほかに「" + name + "」も動いていて、\n" +
                "通信は2つとも通る必要があります。\n" +
                "\n" +
                "すでに「" + name + "」側でも許可してあるなら、このままで大丈夫です。\n";

            // ESET は許可の手順が分かりにくいので、詳しく案内する
            if (name.IndexOf("ESET", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // For the one product matched by name above, the guide includes the current
                // listening port from the settings.
                return head +
                    "\n" +
                    "■ ESET 側での許可のしかた（2通り）\n" +
                    "\n" +
                    "【A】先にルールを作る ← 離れた場所から使うならこちら\n" +
                    "\n" +
                    "  ESET の［詳細設定］（F5）→［ネットワーク保護］\n" +
                    "  →［ファイアウォール］→［詳細］の［ルール］→［編集］→［追加］\n" +
                    "\n" +
                    "    名前 ClearRemote ／ 方向 受信 ／ 動作 許可\n" +
                    "    プロトコル TCP ／ ローカルポート " + services.Settings.Port + "\n" +
                    "\n" +
                    "  接続元のアドレスは限定しないほうが確実です。\n" +
                    "  まだ一度も接続していなくても設定できます。\n" +
                    "  自宅や出先から使う予定があるなら、いまここで済ませてください。\n" +
                    "\n" +
                    "  ※ この許可は【このPC1台ぶん】です。ほかのPCにも遠隔で入るなら、\n" +
                    "     そのPCでも同じことをしてください。\n" +
                    "\n" +
                    "【B】弾かれた直後に解除する ← このPCの前に居るときだけ\n" +
                    "\n" +
                    "  1. つなぐ側のPCから一度接続してみる（失敗して構いません）\n" +
                    "  2. その直後に ESET →［設定］→［ネットワーク保護］\n" +
                    "     →［ブロックされた通信の解決］\n" +
                    "  3. 一覧に出た ClearRemote を許可\n" +
                    "\n" +
                    "  ※ この一覧は直近1時間ぶんしか残りません。夜に試して翌朝では\n" +
                    "     もう消えています。離れた場所から使うなら【A】にしてください。";
            }

            // Other products get the header plus the exe path to allow.
            return head + "\nまだのときは「" + name + "」の設定で、\n次のプログラムの受信（着信）を許可してください。\n\n" + exe;
        }

        /// <summary>
        /// Leaves the text empty when netsh can't be queried. Otherwise shows unregistered,
        /// registered, or registered for another exe, with the first other firewall's short name
        /// appended.
        /// </summary>
        private void RefreshFirewallState()
        {
            // netsh の問い合わせは重いので、表示のときと登録したときだけ調べる
            if (firewallStateLabel == null || firewallStateLabel.IsDisposed) { return; }

            bool exists;
            bool mine;
            if (!ReadFirewallRule(out exists, out mine))
            {
                firewallStateLabel.Text = "";   // netsh が使えない環境では、お知らせを出さない
                return;
            }
            string[] others = OtherFirewalls();
            string hint = others.Length > 0 ? "　／ " + SecurityProducts.ShortName(others[0]) + " も動作中" : "";
            if (!exists)
            {
                firewallStateLabel.ForeColor = Theme.Muted;
                firewallStateLabel.Text = "ファイアウォール: 未登録" + hint;
            }
            else
            {
                firewallStateLabel.ForeColor = mine ? Theme.Muted : Color.Firebrick;
                firewallStateLabel.Text = mine
                    ? "ファイアウォール: ✓ 登録済み" + hint
                    : "ファイアウォール: 別の場所のexeが登録されています。押し直してください";
            }
        }

        /// <summary>
        /// Needs UAC. Reads the rule to choose between set and add, runs one elevated netsh, then
        /// checks again that a rule exists and reports, adding notes for a public network and for
        /// other security products.
        /// </summary>
        private void RegisterFirewall()
        {
            // 受信を開くプログラムは、実際に待ち受けているもの（サービス運用ならサービスのexe）
            if (!ConfirmUacIsReachable()) { return; }
            string exe = ListeningExePath();

            // 規則があれば書き換え、無ければ追加する。昇格した netsh へコマンドを引数で直接渡す
            // One elevated netsh call, so only one UAC prompt appears. Its command goes on the
            // command line, not in a file that another process could rewrite before netsh reads it.
            // An existing rule is set anew, so pressing the button again replaces the rule instead
            // of adding a duplicate of the same name.
            Cursor firewallCursor = Cursor;
            Cursor = Cursors.WaitCursor;
            bool ruleExists, ruleNamesListener;
            ReadFirewallRule(out ruleExists, out ruleNamesListener);
            // With no rule this produces: advfirewall firewall add rule name="ClearRemote" dir=in
            // action=allow program="<exe>" enable=yes profile=private,domain. With a rule it
            // produces set rule name=... new, followed by the same fields. Public networks are not
            // in the profile list.
            string arguments = "advfirewall firewall " + (ruleExists ? "set" : "add") + " rule name=\"" + AppName + "\" " +
                (ruleExists ? "new " : "") + "dir=in action=allow program=\"" + exe + "\" enable=yes profile=private,domain";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("netsh", arguments);
                psi.Verb = "runas";   // ファイアウォールの変更は管理者作業
                psi.UseShellExecute = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = Process.Start(psi);
                // Waits at most 20 s. The exit code isn't read; the rule check below decides the
                // outcome.
                if (p != null) { p.WaitForExit(20000); }
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // A declined UAC prompt arrives as Win32Exception and is reported as "not
                // registered".
                Cursor = firewallCursor;
                Log.Write("ファイアウォール登録: 確認画面で中止されました。登録していません。");
                MessageBox.Show(this, "登録していません。\n\nWindowsの確認画面で［はい］を押すと登録されます。", "ファイアウォール", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            catch (Exception ex)
            {
                Cursor = firewallCursor;
                Log.Write("ファイアウォール登録に失敗: " + ex.Message);
                MessageBox.Show(this, "ファイアウォールに登録できませんでした。\n\n" + ex.Message,
                    "ファイアウォール", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            finally
            {
                Cursor = firewallCursor;
                // The finally runs even after the early returns in the catches. The cursor is
                // restored on every path.
            }
            {
                // 規則が本当に出来たか確かめる（中止や会社のポリシーで未登録になることがある）
                bool found;
                bool foundMine;
                // Success is judged by whether a rule of that name now exists.
                ReadFirewallRule(out found, out foundMine);
                RefreshFirewallState();
                if (found)
                {
                    Log.Write("ファイアウォールに登録しました: " + exe);
                    string publicNote = "";
                    // The rule covers only the private and domain profiles, so a public network
                    // gets a warning in both the message and the log.
                    if (ActiveNetworkIsPublic())
                    {
                        publicNote = "\n\n" +
                            "【ご注意】いまつながっているネットワークが Windows に「パブリック」と\n" +
                            "判定されています。この規則はプライベート／ドメインの網にだけ効くため、\n" +
                            "このままでは接続できません。\n" +
                            "［設定］→［ネットワークとインターネット］から、このネットワークを\n" +
                            "「プライベート ネットワーク」に変更してください。";
                        Log.Write("【要確認】現在のネットワークがパブリックに分類されています。ファイアウォール規則（プライベート／ドメイン）は効きません。");
                    }
                    // 他社のファイアウォールやウイルス対策ソフトが動いていれば、案内を添える
                    string otherNote = OtherFirewallNotice(exe);
                    string[] others = OtherFirewalls();
                    string[] antiVirus = OtherAntiVirus();
                    // Logs which case applied: another firewall, only an antivirus, nothing found,
                    // or a check that couldn't run.
                    if (others.Length > 0) { Log.Write("他社のファイアウォールが動いています（Windows とは別に効きます）: " + others[0]); }
                    else if (antiVirus.Length > 0) { Log.Write("他社のファイアウォールは見つかりませんでしたが、ウイルス対策ソフトが動いています（通信も止める製品があります）: " + antiVirus[0]); }
                    else if (otherFirewallsCouldCheck) { Log.Write("他社のファイアウォールもウイルス対策ソフトも見つかりませんでした（Windows のファイアウォールだけです）。"); }
                    else { Log.Write("他社のファイアウォールの有無を確認できませんでした。"); }

                    string done = "Windows のファイアウォールに登録しました。\n\n" +
                        "許可したプログラム:\n" + exe + "\n\n" +
                        "これで、このPCのポート " + services.Settings.Port + " への接続を受け付けます。" +
                        "（カフェなど「パブリック」な網では、意図的に開けないようにしてあります）" +
                        publicNote + otherNote;
                    // Uses the warning icon when either note was added, and the information icon
                    // otherwise.
                    MessageBox.Show(this, done, "ファイアウォール", MessageBoxButtons.OK,
                        (publicNote.Length > 0 || otherNote.Length > 0) ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
                else
                {
                    Log.Write("ファイアウォール登録: 規則を確認できませんでした。");
                    MessageBox.Show(this,
                        "登録を確認できませんでした。\n\n" +
                        "会社のポリシーでファイアウォールの変更が禁止されている場合があります。" +
                        "情報システム担当の方に、次のプログラムの受信を許可してもらってください。\n\n" + exe,
                        "ファイアウォール", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        // このPCがいまつながっているネットワークが「Public」に分類されているかを見る。
        // この規則はプライベート／ドメインの網にしか効かないため、カフェなどでは登録しても効かない。
        // netsh の出力は環境の言語で出るので、日本語と英語の両方を見る
        private static bool ActiveNetworkIsPublic()
        {
            // Reads netsh's current-profile report and looks in its first 200 characters for the
            // Japanese or English word for "public". Any failure, a null process or empty output
            // counts as not public.
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("netsh", "advfirewall show currentprofile");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) { return false; }
                    string text = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(8000);
                    if (string.IsNullOrEmpty(text)) { return false; }
                    // プロファイル名は出力の先頭に出る
                    string head = text.Length > 200 ? text.Substring(0, 200) : text;
                    return head.IndexOf("パブリック", StringComparison.Ordinal) >= 0
                        || head.IndexOf("Public", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The three choices offered by the privilege buttons, interpreted by SetPrivilegeMode.
        /// </summary>
        private enum PrivilegeMode
        {
            User,           // 一般ユーザ：何も登録しない既定の状態
            Administrator,  // タスクスケジューラで最上位の特権で起動
            System          // サービス：SYSTEM として Windows の起動直後から動く
        }
    }
}
