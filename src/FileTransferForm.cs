using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ClearRemote {
    /// <summary>
    /// 「ファイル転送」ウィンドウ。相手のドライブとフォルダを見て、1個ずつ受け取り・送り出しをする。
    /// キー入力は相手へ送られることがあるので、マウスだけで使えるようにしてある。
    /// </summary>
    internal sealed class FileTransferForm : Form {
        private sealed class Job { public bool Upload; public string Local, Remote; }

        private readonly ViewerSession session;
        private readonly ListView list = new ListView();
        private readonly Label pathLabel = new Label();
        private readonly Label statusLabel = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Queue<Job> jobs = new Queue<Job>();
        private TransferState active;
        private int lastProgressTick;
        /// <summary>表示しているフォルダ。"" はドライブの一覧、null はまだ何も届いていない。</summary>
        private string shown;
        private string localFolder;
        /// <summary>受け取り済みのファイル。相手のパス → 手元のパス。</summary>
        private readonly Dictionary<string, string> received = new Dictionary<string, string>();

        public FileTransferForm(ViewerSession session) {
            this.session = session;
            Text = "ファイル転送";
            Font = UiScale.Px(Font);
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size((int)(640 * UiScale.DpiScale), (int)(480 * UiScale.DpiScale));

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            buttons.Controls.Add(MakeButton("上へ", GoUp));
            buttons.Controls.Add(MakeButton("最新の情報に更新", () => Request(shown ?? "")));
            buttons.Controls.Add(MakeButton("ダウンロード…", Download));
            buttons.Controls.Add(MakeButton("アップロード…", Upload));
            buttons.Controls.Add(MakeButton("中止", CancelActive));

            pathLabel.Dock = DockStyle.Top;
            pathLabel.AutoEllipsis = true;
            pathLabel.Height = Font.Height + 8;
            pathLabel.TextAlign = ContentAlignment.MiddleLeft;

            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.HideSelection = false;
            list.Columns.Add("名前", (int)(300 * UiScale.DpiScale));
            list.Columns.Add("サイズ", (int)(100 * UiScale.DpiScale), HorizontalAlignment.Right);
            list.Columns.Add("更新日時", (int)(160 * UiScale.DpiScale));
            list.DoubleClick += (s, e) => OpenSelected();
            list.ItemDrag += (s, e) => DragOut((ListViewItem)e.Item);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = Font.Height * 2 + 24 };
            progress.Dock = DockStyle.Top;
            progress.Maximum = 1000;
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.AutoEllipsis = true;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            bottom.Controls.Add(statusLabel);
            bottom.Controls.Add(progress);

            Controls.Add(list);
            Controls.Add(pathLabel);
            Controls.Add(buttons);
            Controls.Add(bottom);

            session.FileListReceived += OnListReceived;
            session.FileListFailed += OnListFailed;
            session.TransferProgress += OnProgress;
            session.TransferFinished += OnFinished;
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            Request("");
        }

        /// <summary>いま開いているフォルダ。ドライブの一覧や、まだ開いていないときは ""。</summary>
        public string CurrentRemoteFolder { get { return shown ?? ""; } }

        private Button MakeButton(string text, Action click) {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (s, e) => click();
            return b;
        }

        private void Request(string path) {
            statusLabel.Text = "一覧を取得しています…";
            session.RequestFileList(path);
        }

        // 受信スレッドから呼ばれる。例外を外へ出すと接続が切れるので、すべてここで止める。
        private void OnUi(Action work) {
            try {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() => { if (!IsDisposed) work(); }));
            } catch { }
        }

        private void OnListReceived(string path, List<FileEntry> entries) {
            OnUi(() => {
                shown = path;
                pathLabel.Text = path == "" ? "ドライブの一覧" : path;
                statusLabel.Text = entries.Count + " 個の項目";
                list.BeginUpdate();
                list.Items.Clear();
                foreach (FileEntry e in entries) {
                    var item = new ListViewItem(KindMark(e.Kind) + e.Name);
                    item.SubItems.Add(e.Kind == FileEntryKind.File ? FileService.DescribeSize(e.Size) : "");
                    item.SubItems.Add(e.ModifiedUtcTicks > 0 ? new DateTime(e.ModifiedUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("yyyy/MM/dd HH:mm") : "");
                    item.Tag = e;
                    list.Items.Add(item);
                }
                list.EndUpdate();
            });
        }

        private static string KindMark(FileEntryKind kind) {
            return kind == FileEntryKind.Drive ? "[ドライブ] " : kind == FileEntryKind.Directory ? "[フォルダ] " : "";
        }

        private void OnListFailed(string message) {
            OnUi(() => statusLabel.Text = message);
        }

        private void OpenSelected() {
            if (list.SelectedItems.Count != 1) return;
            var e = (FileEntry)list.SelectedItems[0].Tag;
            if (e.Kind == FileEntryKind.Drive) Request(e.Name);
            else if (e.Kind == FileEntryKind.Directory && !string.IsNullOrEmpty(shown)) Request(FileService.Combine(shown, e.Name));
        }

        private void GoUp() {
            if (string.IsNullOrEmpty(shown)) return;
            Request(ParentOf(shown));
        }

        // 相手のパスの親。ドライブやルートの上はドライブの一覧（""）。
        internal static string ParentOf(string path) {
            string t = path.TrimEnd('\\', '/');
            int i = t.LastIndexOfAny(new[] { '\\', '/' });
            if (t.Length == 0 || i < 0) return "";
            return (i == 0 || t[i - 1] == ':') ? t.Substring(0, i + 1) : t.Substring(0, i);
        }

        private void Download() {
            if (string.IsNullOrEmpty(shown)) { statusLabel.Text = "フォルダを開いて、受け取るファイルを選んでください"; return; }
            var names = new List<string>();
            foreach (ListViewItem item in list.SelectedItems) {
                var e = (FileEntry)item.Tag;
                if (e.Kind == FileEntryKind.File) names.Add(e.Name);
            }
            if (names.Count == 0) { statusLabel.Text = "受け取るファイルを選んでください"; return; }
            string folder = FolderPicker.Pick(this, "受け取ったファイルを保存するフォルダを選んでください", localFolder);
            if (folder == null) return;
            localFolder = folder;
            foreach (string name in names)
                jobs.Enqueue(new Job { Upload = false, Remote = FileService.Combine(shown, name), Local = Path.Combine(folder, name) });
            Pump();
        }

        // 一覧からのドラッグ。1回目は一時フォルダへ受信し、受信済みなら2回目でそのファイルを置く。
        private void DragOut(ListViewItem item) {
            var e = (FileEntry)item.Tag;
            if (string.IsNullOrEmpty(shown) || e.Kind != FileEntryKind.File) return;
            string remote = FileService.Combine(shown, e.Name), local;
            if (received.TryGetValue(remote, out local)) { list.DoDragDrop(new DataObject(DataFormats.FileDrop, new[] { local }), DragDropEffects.Copy); return; }
            string stage = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ClearRemote", "ドラッグ", Guid.NewGuid().ToString("N"))).FullName;
            jobs.Enqueue(new Job { Upload = false, Remote = remote, Local = Path.Combine(stage, e.Name) });
            Pump();
        }

        private void Upload() {
            if (string.IsNullOrEmpty(shown)) { statusLabel.Text = "送り先のフォルダを開いてください"; return; }
            string folder = shown;
            using (var dialog = new OpenFileDialog { Multiselect = true, Title = "送るファイルを選んでください" }) {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                foreach (string local in dialog.FileNames)
                    jobs.Enqueue(new Job { Upload = true, Local = local, Remote = FileService.Combine(folder, Path.GetFileName(local)) });
            }
            Pump();
        }

        // 1個ずつ順に転送する。
        private void Pump() {
            if (active != null || jobs.Count == 0) return;
            Job job = jobs.Dequeue();
            progress.Value = 0;
            statusLabel.Text = (job.Upload ? "送信中: " : "受信中: ") + Path.GetFileName(job.Local);
            active = job.Upload ? session.StartUpload(job.Local, job.Remote) : session.StartDownload(job.Remote, job.Local, true);
        }

        private void CancelActive() {
            jobs.Clear();
            if (active == null) return;
            session.CancelTransfer(active);
            statusLabel.Text = "中止しました: " + active.DisplayName;
        }

        private void OnProgress(TransferState t) {
            int now = Environment.TickCount;
            if (t != active || (now - lastProgressTick < 100 && t.Done < t.Total)) return;
            lastProgressTick = now;
            OnUi(() => {
                if (t != active || t.Cancelled || t.Total <= 0) return;
                progress.Value = (int)Math.Min(1000, t.Done * 1000 / t.Total);
                statusLabel.Text = string.Format("{0}: {1}  {2} / {3}", t.Upload ? "送信中" : "受信中", t.DisplayName,
                    FileService.DescribeSize(t.Done), FileService.DescribeSize(t.Total));
            });
        }

        // 同じイベントでビューアのドロップや貼り付けの転送も届く。ここで始めたものだけを扱う。
        private void OnFinished(TransferState t, string error) {
            OnUi(() => {
                if (t != active) return;
                active = null;
                progress.Value = 0;
                if (string.IsNullOrEmpty(error)) {
                    statusLabel.Text = (t.Upload ? "送りました: " : "受け取りました: ") + (t.Upload ? t.RemotePath : t.LocalPath);
                    if (t.Upload && !string.IsNullOrEmpty(shown)) session.RequestFileList(shown);
                    if (!t.Upload) received[t.RemotePath] = t.LocalPath;
                } else {
                    statusLabel.Text = (t.Upload ? "送れませんでした: " : "受け取れませんでした: ") + t.DisplayName + " — " + error;
                    // 受け取りかけの一時ファイルは残さない。
                    if (!t.Upload) try { File.Delete(t.LocalPath + ".rdpart"); } catch { }
                }
                Pump();
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            if (active != null && e.CloseReason == CloseReason.UserClosing &&
                MessageBox.Show(this, "転送中のファイルがあります。中止して閉じますか？", "ファイル転送", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                e.Cancel = true;
                return;
            }
            CancelActive();
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            session.FileListReceived -= OnListReceived;
            session.FileListFailed -= OnListFailed;
            session.TransferProgress -= OnProgress;
            session.TransferFinished -= OnFinished;
            base.OnFormClosed(e);
        }
    }
}
