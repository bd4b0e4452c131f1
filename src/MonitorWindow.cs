using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClearRemote
{
    /// <summary>
    /// モニタ別ウィンドウ。接続先のモニタ 1 枚を手元の別ウィンドウに映す。
    /// 接続と画像は操作ウィンドウと共有し、マウスとドロップは操作ウィンドウの処理へ渡す。
    /// </summary>
    internal sealed class MonitorWindow : Form
    {
        private readonly ViewerForm viewer;
        private readonly RemoteView view;
        private readonly int monitorIndex;
        private bool fullScreen;
        private Rectangle windowedBounds;      // 全画面を抜ける時に戻す大きさと位置
        private FormWindowState windowedState;

        public MonitorWindow(ViewerForm viewer, string title, int monitorIndex)
        {
            this.viewer = viewer;
            this.monitorIndex = monitorIndex;
            Font = UiScale.Px(Font);
            Text = title;
            Icon = viewer.Icon;
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(200, 150);
            KeyPreview = true;
            DoubleBuffered = true;

            view = new RemoteView();
            view.Dock = DockStyle.Fill;
            view.MouseMove += viewer.OnViewMouseMove;
            view.MouseDown += viewer.OnViewMouseDown;
            view.MouseUp += viewer.OnViewMouseUp;
            view.MouseWheel += viewer.OnViewMouseWheel;
            view.MouseEnter += (s, e) =>
            {
                // 操作ウィンドウが前面の時だけ。他のソフトからフォーカスを奪わない
                if (viewer.IsForegroundWindow()) view.Focus();
            };

            AllowDrop = true;
            DragEnter += viewer.OnPictureDragEnter;
            DragDrop += viewer.OnPictureDragDrop;
            view.AllowDrop = true;
            view.DragEnter += viewer.OnPictureDragEnter;
            view.DragDrop += viewer.OnPictureDragDrop;
            Controls.Add(view);
        }

        public RemoteView View
        {
            get { return view; }
        }

        public int MonitorIndex
        {
            get { return monitorIndex; }
        }

        /// <summary>次に開く時のための、通常表示での大きさと位置。</summary>
        public Rectangle PlacementToRemember
        {
            get
            {
                return fullScreen ? windowedBounds
                    : WindowState == FormWindowState.Normal ? Bounds
                    : RestoreBounds;
            }
        }

        /// <summary>
        /// 覚えた位置がない時の置き場所。cascade が 0 なら画面を一人で使い、
        /// 1 以上なら操作ウィンドウと同じ画面なので少し小さくずらして重ねる。
        /// </summary>
        public void PlaceOn(Screen screen, int cascade)
        {
            Rectangle area = screen.WorkingArea;
            WindowState = FormWindowState.Normal;
            if (cascade <= 0)
            {
                Bounds = area;
                return;
            }
            int step = (int)(cascade * 32 * UiScale.DpiScale);
            var bounds = new Rectangle(area.X + step, area.Y + step,
                Math.Max(400, area.Width * 2 / 3), Math.Max(300, area.Height * 2 / 3));
            Bounds = WindowFit.Fit(bounds, area);
        }

        public void ToggleFullScreen()
        {
            fullScreen = !fullScreen;
            if (fullScreen)
            {
                windowedBounds = Bounds;
                windowedState = WindowState;
                WindowState = FormWindowState.Normal;
                FormBorderStyle = FormBorderStyle.None;
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = windowedBounds;
                WindowState = windowedState;
            }
            view.Invalidate();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // キー透過中はショートカットもフック経由で相手へ送るので、ここでは使わない
            if (viewer.CapturingKeys && ContainsFocus) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (viewer.CapturingKeys && ContainsFocus) return true;
            return base.ProcessDialogKey(keyData);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }
    }
}
