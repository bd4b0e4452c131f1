using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClearRemote
{
    /// <summary>
    /// The viewer's own chords, pressed together with Ctrl+Alt+Shift.
    /// </summary>
    internal static class ViewerChord
    {
        public const Keys Disconnect = Keys.Q;

        public const Keys FullScreen = Keys.F;

        /// <summary>Toggle key forwarding to the remote side.</summary>
        public const Keys ToggleCapture = Keys.K;

        /// <summary>Ask for a keyframe (Resync).</summary>
        public const Keys Keyframe = Keys.R;

        /// <summary>The chord cheat sheet.</summary>
        public const string Help =
            "Ctrl+Alt+Shift+Q 切断   /   Ctrl+Alt+Shift+F 全画面表示   /   " +
            "Ctrl+Alt+Shift+K キー透過の切替   /   Ctrl+Alt+Shift+R 再描画";

        /// <summary>
        /// True while Ctrl+Alt+Shift are all held (Windows logo excluded).
        /// </summary>
        public static bool IsChordModifierSet()
        {
            // Only these three modifier bits are masked, so extra modifiers such as the Windows
            // key do not stop the chord.
            return (Control.ModifierKeys & (Keys.Shift | Keys.Control | Keys.Alt))
                == (Keys.Shift | Keys.Control | Keys.Alt);
        }
    }

    /// <summary>
    /// The place that tells a user a feature is Pro-only when they hit it.
    /// </summary>
    internal static class ProNotice
    {
        /// <summary>Tests exercise Pro-only paths with no dialog to click.</summary>
        internal static bool SuppressDialogForTest;

        /// <summary>
        /// Gate a Pro-only action. Returns true when the action may run;
        /// otherwise shows the notice. The message names the action
        /// that was refused and states what Pro changes.
        /// </summary>
        public static bool Allows(
            IWin32Window owner, string feature, string whatItDoes)
        {
            if (Licensing.IsPro)
            {
                return true;
            }
            // Free users under test get a refusal with no dialog, so paths that stop here still
            // return false.
            if (SuppressDialogForTest)
            {
                return false;
            }
            DialogResult r = MessageBox.Show(
                owner,
                feature + " は Pro 版の機能です。\n\n" + whatItDoes +
                "\n\nPro 版は買い切りで、商用利用・時間無制限・同時接続無制限も付きます。\n" +
                "価格を見ますか？",
                "Pro 版の機能",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (r == DialogResult.Yes)
            {
                OpenPricing();
            }
            // The action is refused even when the user opens the pricing page.
            return false;
        }

        /// <summary>
        /// Shown when the free time limit for per-monitor windows has run
        /// out for this connection.
        /// </summary>
        public static void OfferAfterTrial(IWin32Window owner)
        {
            // The test switch is checked before anything is shown, so tests never block on this
            // dialog.
            if (SuppressDialogForTest)
            {
                return;
            }
            DialogResult r = MessageBox.Show(
                owner,
                "モニタ別ウィンドウは、無料版では接続ごとに" +
                ((int)License.FreeSplitMonitorLimit.TotalMinutes) +
                "分までです。\n\n" +
                "つなぎ直すと、また" +
                ((int)License.FreeSplitMonitorLimit.TotalMinutes) +
                "分お使いいただけます。\n" +
                "続けて使うには Pro 版（買い切り）が必要です。\n" +
                "時間無制限・同時接続無制限・商用利用も付きます。\n\n" +
                "価格を見ますか？",
                "モニタ別ウィンドウ（無料版の制限）",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (r == DialogResult.Yes)
            {
                OpenPricing();
            }
        }

        public static void OpenPricing()
        {
            // A failure to launch the browser is only logged, so a missing URL handler never
            // throws into the UI.
            try
            {
                System.Diagnostics.Process.Start(MainForm.PurchaseUrl);
            }
            catch (Exception ex)
            {
                Log.Write("価格ページを開けませんでした: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// DPI scaling, measured not assumed: windows are laid out for 96 dpi
    /// and then <see cref="Form.Scale"/> maps them to the real factor.
    /// </summary>
    internal static class UiScale
    {
        private static float dpiScale;

        public static float DpiScale
        {
            get
            {
                // Zero marks the value as not yet measured. It is measured once from the screen DC
                // and cached for the process, so a DPI change after the first read is not seen.
                if (dpiScale == 0f)
                {
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        dpiScale = g.DpiY / 96f;
                    }
                }
                return dpiScale;
            }
        }

        /// <summary>
        /// A font sized in device pixels, scaled by <see cref="DpiScale"/>.
        /// </summary>
        public static Font Px(Font like)
        {
            // Point size is converted to pixels at 96 dpi (96/72) and then scaled. For example, 9
            // pt at 150 % is 9 × 1.5 × 1.333 = 18 px.
            return new Font(
                like.FontFamily, like.SizeInPoints * DpiScale * 96f / 72f,
                like.Style, GraphicsUnit.Pixel);
        }

        public static Font Px(FontFamily family, float pointSize, FontStyle style)
        {
            return new Font(
                family, pointSize * DpiScale * 96f / 72f, style,
                GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Call right after InitializeComponent. No-op at 100 %.
        /// </summary>
        public static void ScaleForm(Form form)
        {
            // At exactly 100 % Form.Scale is skipped.
            if (DpiScale != 1f)
            {
                form.Scale(new SizeF(DpiScale, DpiScale));
            }
        }
    }

    internal sealed class RemoteView : Control
    {
        public FrameDecoder Decoder;
        public bool RemoteCursorVisible;

        private CursorShape appliedShape;

        /// <summary>What the view's cursor currently is (for tests).</summary>
        public CursorShape AppliedCursorShapeForTest
        {
            get { return appliedShape; }
        }

        /// <summary>
        /// Apply a remote cursor shape. Guarded so that an unchanged shape
        /// does not reassign Control.Cursor.
        /// </summary>
        public void ApplyCursorShape(CursorShape shape)
        {
            // Returning early on an unchanged shape avoids reassigning Control.Cursor on every
            // cursor update.
            if (shape == appliedShape)
            {
                return;
            }
            appliedShape = shape;
            Cursor = CursorFor(shape);
        }

        public static Cursor CursorFor(CursorShape shape)
        {
            switch (shape)
            {
                case CursorShape.IBeam: return Cursors.IBeam;
                case CursorShape.Wait: return Cursors.WaitCursor;
                case CursorShape.Cross: return Cursors.Cross;
                case CursorShape.UpArrow: return Cursors.UpArrow;
                case CursorShape.SizeNWSE: return Cursors.SizeNWSE;
                case CursorShape.SizeNESW: return Cursors.SizeNESW;
                case CursorShape.SizeWE: return Cursors.SizeWE;
                case CursorShape.SizeNS: return Cursors.SizeNS;
                case CursorShape.SizeAll: return Cursors.SizeAll;
                case CursorShape.No: return Cursors.No;
                case CursorShape.Hand: return Cursors.Hand;
                case CursorShape.AppStarting: return Cursors.AppStarting;
                case CursorShape.Help: return Cursors.Help;
                // Any shape not listed here, including Arrow, falls back to the default cursor.
                default: return Cursors.Default;
            }
        }

        /// <summary>
        /// What is being shown: the whole screen, or one monitor of a
        /// multi-monitor remote.
        /// </summary>
        private Rectangle Source
        {
            get
            {
                if (Decoder == null)
                {
                    return Rectangle.Empty;
                }
                Rectangle full = new Rectangle(0, 0, Decoder.Width, Decoder.Height);
                // An empty or degenerate SourceRegion means the whole frame.
                if (SourceRegion.Width <= 0 || SourceRegion.Height <= 0)
                {
                    return full;
                }
                Rectangle r = Rectangle.Intersect(SourceRegion, full);
                // A source that overlaps the frame by less than MinUsable in either direction
                // falls back to the full frame. For example, a monitor rectangle lying wholly
                // outside a 1920x1080 frame intersects to empty, and the whole screen is shown.
                return r.Width >= MinUsable && r.Height >= MinUsable ? r : full;
            }
        }

        public bool FitToWindow = true;

        /// <summary>Last known working cursor position, remote coordinates.</summary>
        public Point RemoteCursor = new Point(-1, -1);

        public double ViewScale = 1.0;
        public Point Origin = Point.Empty;

        /// <summary>
        /// The rectangle being shown, in remote coordinates: the full screen
        /// or one monitor. Empty means the full screen.
        /// </summary>
        public Rectangle SourceRegion = Rectangle.Empty;

        /// <summary>
        /// Below this a source is ignored and the full screen is shown
        /// (an empty monitor rectangle must never blank the view).
        /// </summary>
        private const int MinUsable = 16;

        public RemoteView()
        {
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            // This dark background is also the colour used for the letterbox bars and the waiting
            // screen.
            BackColor = Color.FromArgb(24, 24, 24);
            TabStop = false;
        }

        public void Recalculate()
        {
            if (Decoder == null || Decoder.Width <= 0 || Decoder.Height <= 0)
            {
                ViewScale = 1;
                Origin = Point.Empty;
                return;
            }
            // The shown source may be a sub-rectangle of the frame (one
            // monitor of a multi-monitor remote) as well as the
            // whole screen.
            Rectangle src = Source;
            if (FitToWindow)
            {
                double sx = (double)ClientSize.Width / src.Width;
                double sy = (double)ClientSize.Height / src.Height;
                // Scaling by the smaller ratio keeps the aspect ratio, and the spare axis is
                // centred. For example, a 1000x600 client showing 1920x1080 gives min(0.5208,
                // 0.5556) = 0.5208, an image of 1000x563, and an origin of (0, 18).
                ViewScale = Math.Min(sx, sy);
                // This guards a zero-sized client, which would otherwise give scale 0 and divide
                // by zero in ToRemote.
                if (ViewScale <= 0) ViewScale = 1;
                int w = (int)Math.Round(src.Width * ViewScale);
                int h = (int)Math.Round(src.Height * ViewScale);
                Origin = new Point((ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2);
            }
            else
            {
                ViewScale = 1;
                // At 1:1 the origin is clamped to 0, so a source larger than the client is pinned
                // to the top-left and not pushed off-screen.
                Origin = new Point(
                    Math.Max(0, (ClientSize.Width - src.Width) / 2),
                    Math.Max(0, (ClientSize.Height - src.Height) / 2));
            }
        }

        /// <summary>Map a client point to remote coordinates, or false outside the image.</summary>
        public bool ToRemote(Point view, out int rx, out int ry)
        {
            rx = ry = 0;
            if (Decoder == null || Decoder.Width <= 0)
            {
                return false;
            }
            Rectangle src = Source;
            double x = (view.X - Origin.X) / ViewScale;
            double y = (view.Y - Origin.Y) / ViewScale;
            // The test runs on unclamped doubles before truncation, so a point just left of or
            // above the image gives false and is not rounded into column 0.
            if (x < 0 || y < 0 || x >= src.Width || y >= src.Height)
            {
                return false;
            }
            // Offset into the shown monitor.
            rx = (int)x + src.Left;
            ry = (int)y + src.Top;
            return true;
        }

        /// <summary>Map a client point into remote coordinates, clamped to the image.</summary>
        public bool ToRemoteClamped(Point view, out int rx, out int ry)
        {
            rx = ry = 0;
            if (Decoder == null || Decoder.Width <= 0)
            {
                return false;
            }
            Rectangle src = Source;
            // Unlike ToRemote, this clamps to the whole decoder frame, not to the shown source, so
            // a drag past a monitor edge can reach neighbouring monitors' coordinates.
            double x = (view.X - Origin.X) / ViewScale + src.Left;
            double y = (view.Y - Origin.Y) / ViewScale + src.Top;
            rx = (int)Math.Max(0, Math.Min(Decoder.Width - 1, x));
            ry = (int)Math.Max(0, Math.Min(Decoder.Height - 1, y));
            return true;
        }

        public Point ToView(Point remote)
        {
            Rectangle src = Source;
            return new Point(
                Origin.X + (int)((remote.X - src.Left) * ViewScale),
                Origin.Y + (int)((remote.Y - src.Top) * ViewScale));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Layout is recomputed on every paint, so a resize or a new SourceRegion takes effect
            // without a separate call.
            Recalculate();
            Graphics g = e.Graphics;
            if (Decoder == null || Decoder.Surface == null)
            {
                using (SolidBrush b = new SolidBrush(BackColor))
                {
                    g.FillRectangle(b, ClientRectangle);
                }
                TextRenderer.DrawText(
                    g, "接続待ち...", Font, ClientRectangle, Color.Gray,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // The surface is read under Decoder.Gate, and null is checked again inside the lock,
            // because the test above ran unlocked and the surface can be cleared between the two.
            lock (Decoder.Gate)
            {
                if (Decoder.Surface == null)
                {
                    return;
                }
                Rectangle src = Source;
                int w = (int)Math.Round(src.Width * ViewScale);
                int h = (int)Math.Round(src.Height * ViewScale);
                using (SolidBrush b = new SolidBrush(BackColor))
                {
                    // Everything outside the destination rectangle is filled by hand because
                    // AllPaintingInWmPaint suppresses background erasing; without this the
                    // letterbox bars would keep stale pixels.
                    Region outside = new Region(ClientRectangle);
                    outside.Exclude(new Rectangle(Origin.X, Origin.Y, w, h));
                    g.FillRegion(b, outside);
                    outside.Dispose();
                }
                // Half-pixel offset aligns source pixel centres with destination pixels so that
                // scaled images do not shift by half a pixel.
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                // Nearest-neighbour at 1:1 keeps pixels exact, and bilinear is used only when the
                // image is actually resized.
                g.InterpolationMode = Math.Abs(ViewScale - 1.0) < 0.001
                    ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                    : System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                g.DrawImage(
                    Decoder.Surface,
                    new Rectangle(Origin.X, Origin.Y, w, h),
                    // The shown source, which may be one monitor of a multi-monitor
                    // remote and not the whole surface.
                    src.Left, src.Top, src.Width, src.Height, GraphicsUnit.Pixel);
            }
            // A negative X in RemoteCursor means no position is known yet, since it starts at (-1,
            // -1).
            if (RemoteCursorVisible && RemoteCursor.X >= 0 && DrawnCursorEarnsItsPlace())
            {
                DrawCursor(g, ToView(RemoteCursor));
            }
        }

        /// <summary>
        /// The remote cursor is drawn only where the local cursor is not,
        /// so that no second arrow sits next to the mouse.
        /// </summary>
        private bool DrawnCursorEarnsItsPlace()
        {
            Point mouse = PointToClient(Control.MousePosition);
            if (!ClientRectangle.Contains(mouse))
            {
                // With the mouse outside the view, no local cursor can overlap, so the remote
                // arrow is always drawn.
                return true;
            }
            Point rcv = ToView(RemoteCursor);
            int dx = mouse.X - rcv.X;
            int dy = mouse.Y - rcv.Y;
            // The drawn arrow is suppressed while the local mouse is within 8 view pixels of it.
            // The squared distance avoids a square root.
            return dx * dx + dy * dy > 8 * 8;
        }

        private static void DrawCursor(Graphics g, Point p)
        {
            // Classic arrow, hotspot at its tip (the wire position is the
            // hotspot).
            Point[] pts = new Point[]
            {
                new Point(p.X, p.Y),
                new Point(p.X, p.Y + 17),
                new Point(p.X + 5, p.Y + 12),
                new Point(p.X + 8, p.Y + 19),
                new Point(p.X + 11, p.Y + 18),
                new Point(p.X + 8, p.Y + 11),
                new Point(p.X + 13, p.Y + 11),
            };
            // The caller's smoothing mode is saved and restored so that antialiasing does not leak
            // into later drawing on the same Graphics.
            System.Drawing.Drawing2D.SmoothingMode mode = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush fill = new SolidBrush(Color.White))
            using (Pen edge = new Pen(Color.Black, 1.4f))
            {
                g.FillPolygon(fill, pts);
                g.DrawPolygon(edge, pts);
            }
            g.SmoothingMode = mode;
        }
    }
}
