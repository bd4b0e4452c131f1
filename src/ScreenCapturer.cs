/*
 * Copies a rectangle of the desktop into a 32-bit top-down DIB section, whose pixels callers read
 * through Bits, Stride, Width and Height, and reports the cursor position and shape. SetBounds or
 * Reset must run before Capture, which BitBlts from the screen DC into the memory DC holding the
 * DIB and returns false until a surface exists. One lock guards the device contexts, bitmap and
 * bounds, and Reset gets a fresh screen DC and rebuilds the surface at the previous bounds. The
 * cursor shape is the position of the current cursor handle among lazily loaded stock cursor
 * handles, and static helpers list monitors plus a whole-virtual-screen entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ClearRemote
{
    internal sealed class ScreenCapturer : IDisposable
    {
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO pci);
        [DllImport("user32.dll")] private static extern IntPtr LoadCursor(IntPtr hInstance,
            IntPtr lpCursorName);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);
        [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr hdc, int x, int y,
            int cx, int cy, IntPtr hdcSrc, int x1, int y1, int rop);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr hdc,
            ref BITMAPINFO bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);

        /// <summary>
        /// Raster operation that copies source pixels unchanged.
        /// </summary>
        private const int SRCCOPY = 0x00CC0020;

        /// <summary>
        /// Guards the handles, bits and bounds; ReleaseSurface and SetBoundsLocked expect the
        /// caller to hold it.
        /// </summary>
        private readonly object gate = new object();
        private IntPtr screenDC = IntPtr.Zero;
        private IntPtr memDC = IntPtr.Zero;
        private IntPtr hbmp = IntPtr.Zero;
        private IntPtr oldBmp = IntPtr.Zero;
        /// <summary>
        /// Points into pixel memory owned by hbmp, so it becomes invalid once the bitmap is
        /// deleted.
        /// </summary>
        private IntPtr bits = IntPtr.Zero;
        private Rectangle bounds;

        public Rectangle Bounds { get { lock (gate) { return bounds; } } }
        public IntPtr Bits { get { return bits; } }
        public int Width { get { return bounds.Width; } }
        public int Height { get { return bounds.Height; } }
        /// <summary>
        /// 4 bytes per pixel keeps every row DWORD aligned, so there is no padding: a width of 1920
        /// gives 7680 bytes per row.
        /// </summary>
        public int Stride { get { return bounds.Width * 4; } }

        public ScreenCapturer() { screenDC = GetDC(IntPtr.Zero); }

        /// <summary>
        /// Clearing bounds means an instance that never had a valid size stays without a surface
        /// until SetBounds is called.
        /// </summary>
        public void Reset()
        {
            Rectangle r;
            lock (gate) {
                r = bounds;
                ReleaseSurface();
                if (screenDC != IntPtr.Zero) { ReleaseDC(IntPtr.Zero, screenDC); screenDC = IntPtr.Zero; }
                screenDC = GetDC(IntPtr.Zero);
                bounds = Rectangle.Empty;   // 強制的に作り直させる
                if (r.Width > 0 && r.Height > 0) SetBoundsLocked(r);
            }
        }

        public void SetBounds(Rectangle r) { lock (gate) { SetBoundsLocked(r); } }

        private void SetBoundsLocked(Rectangle r)
        {
            // Zero or negative sizes are ignored and leave any existing surface in place.
            if (r.Width <= 0 || r.Height <= 0) return;
            // The same rectangle with a live bitmap skips reallocation, so calling this every
            // frame is cheap.
            if (r == bounds && hbmp != IntPtr.Zero) return;
            ReleaseSurface();
            bounds = r;
            BITMAPINFO bi = new BITMAPINFO();
            bi.bmiHeader.biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER));
            bi.bmiHeader.biWidth = r.Width;
            // A negative height makes the DIB top-down, so the first row in Bits is the top screen
            // line.
            bi.bmiHeader.biHeight = -r.Height;        // 上から下の向き
            bi.bmiHeader.biPlanes = 1;
            bi.bmiHeader.biBitCount = 32;             // BGRA
            bi.bmiHeader.biCompression = 0;           // BI_RGB
            memDC = CreateCompatibleDC(screenDC);
            // Usage 0 is DIB_RGB_COLORS; the system allocates the pixel memory and returns its
            // address in bits.
            hbmp = CreateDIBSection(screenDC, ref bi, 0, out bits, IntPtr.Zero, 0);
            // If allocation fails, bounds already hold r while hbmp stays zero, so Capture returns
            // false and a later SetBounds with the same rectangle will try again.
            if (hbmp == IntPtr.Zero) throw new InvalidOperationException("画面バッファの確保に失敗しました");
            // The bitmap that was selected before is kept so ReleaseSurface can put it back before
            // deleting the DC.
            oldBmp = SelectObject(memDC, hbmp);
        }

        public bool Capture()
        {
            lock (gate) {
                if (hbmp == IntPtr.Zero) return false;
                // The source origin is in virtual-screen coordinates and may be negative for
                // monitors left of or above the primary one. The copy lands at 0,0 in the DIB.
                return BitBlt(memDC, 0, 0, bounds.Width, bounds.Height,
                    screenDC, bounds.Left, bounds.Top, SRCCOPY);
            }
        }

        /// <summary>仮想画面の座標系でのカーソル位置。</summary>
        public static Point? CursorScreenPos()
        {
            POINT p;
            if (!GetCursorPos(out p)) return null;
            return new Point(p.X, p.Y);
        }

        /// <summary>取得領域内にあるときだけ。領域の左上からの位置。</summary>
        public Point? CursorInRegion()
        {
            POINT p;
            if (!GetCursorPos(out p)) return null;
            // Reads through the locked property so the rectangle is not replaced halfway through.
            Rectangle r = Bounds;
            if (!r.Contains(p.X, p.Y)) return null;
            // With bounds at (1920,0) sized 1280x1024 and the cursor at (2000,50), the result is
            // (80,50); Contains excludes the right and bottom edges.
            return new Point(p.X - r.Left, p.Y - r.Top);
        }

        // 標準カーソルの識別子。
        private static readonly int[] StockIds = {
            32512, 32513, 32514, 32515, 32516, 32642, 32643,
            32644, 32645, 32646, 32648, 32649, 32650, 32651
        };

        /// <summary>
        /// Filled on first lookup in StockIds order; an entry is zero when that cursor could not be
        /// loaded.
        /// </summary>
        private static IntPtr[] stockCursors;

        /// <summary>現在のカーソル形。標準カーソルのハンドルと一致すればその形、不一致なら矢印。</summary>
        public CursorShape CursorShapeNow()
        {
            CURSORINFO ci = new CURSORINFO();
            ci.cbSize = Marshal.SizeOf(typeof(CURSORINFO));
            // A failed query falls back to the arrow.
            if (!GetCursorInfo(ref ci)) return CursorShape.Arrow;

            // ハンドルがないときだけ、非表示中の形を別途求める。
            if (ci.hCursor != IntPtr.Zero) {
                CursorShape shape;
                return TryStockShape(ci.hCursor, out shape) ? shape : CursorShape.Arrow;
            }

            // A zero handle means no cursor is shown, so the shape is taken from
            // HiddenCursorReader instead.
            return HiddenCursorReader.ShapeWhileHidden();
        }

        /// <summary>標準カーソルのハンドルに対応する形。未知ハンドルなら偽を返す。</summary>
        internal static bool TryStockShape(IntPtr hCursor, out CursorShape shape)
        {
            // Arrow is set first, so callers get a value even when this returns false.
            shape = CursorShape.Arrow;
            if (hCursor == IntPtr.Zero) return false;
            IntPtr[] stock = StockCursors();
            for (int i = 0; i < stock.Length; i++) {
                // Zero entries are skipped so that a cursor that failed to load never matches.
                if (stock[i] != IntPtr.Zero && stock[i] == hCursor) {
                    // The array index becomes the enum value, so the CursorShape order must follow
                    // StockIds; a handle equal to the second entry yields (CursorShape)1.
                    shape = (CursorShape)i;
                    return true;
                }
            }
            return false;
        }

        private static IntPtr[] StockCursors()
        {
            IntPtr[] a = stockCursors;
            if (a != null) return a;
            a = new IntPtr[StockIds.Length];
            for (int i = 0; i < StockIds.Length; i++) {
                a[i] = LoadCursor(IntPtr.Zero, new IntPtr(StockIds[i]));
            }
            stockCursors = a;
            return a;
        }

        /// <summary>
        /// The old bitmap is selected back before the DC is deleted, and only then is the DIB
        /// deleted, which also frees the memory bits pointed to.
        /// </summary>
        private void ReleaseSurface()
        {
            if (memDC != IntPtr.Zero) {
                if (oldBmp != IntPtr.Zero) { SelectObject(memDC, oldBmp); oldBmp = IntPtr.Zero; }
                DeleteDC(memDC); memDC = IntPtr.Zero;
            }
            if (hbmp != IntPtr.Zero) { DeleteObject(hbmp); hbmp = IntPtr.Zero; }
            bits = IntPtr.Zero;
        }

        public void Dispose()
        {
            // Takes the lock so disposal cannot overlap a Capture or SetBounds call.
            lock (gate) {
                ReleaseSurface();
                if (screenDC != IntPtr.Zero) { ReleaseDC(IntPtr.Zero, screenDC); screenDC = IntPtr.Zero; }
            }
            GC.SuppressFinalize(this);
        }

        ~ScreenCapturer()
        {
            // The finalizer does not take the lock and swallows errors so that cleanup never
            // throws from the finalizer thread.
            try { ReleaseSurface(); } catch {}
            try {
                if (screenDC != IntPtr.Zero) { ReleaseDC(IntPtr.Zero, screenDC); screenDC = IntPtr.Zero; }
            } catch {}
        }

        // ---------------------------------------------------------------
        //  モニタ一覧
        // ---------------------------------------------------------------

        public static List<MonitorInfo> Monitors()
        {
            List<MonitorInfo> list = new List<MonitorInfo>();
            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++) {
                MonitorInfo m = new MonitorInfo();
                m.Index = i;
                m.Bounds = screens[i].Bounds;
                m.Primary = screens[i].Primary;
                m.Name = string.Format("モニタ {0} ({1}x{2}){3}", i + 1,
                    m.Bounds.Width, m.Bounds.Height, m.Primary ? " 主" : "");
                list.Add(m);
            }
            // The combined entry appears only with two or more monitors; its Index of -1 maps back
            // to VirtualScreen in BoundsForIndex.
            if (screens.Length > 1) {
                MonitorInfo all = new MonitorInfo();
                all.Index = -1;
                all.Bounds = SystemInformation.VirtualScreen;
                all.Primary = false;
                all.Name = string.Format("すべてのモニタ ({0}x{1})", all.Bounds.Width, all.Bounds.Height);
                list.Add(all);
            }
            return list;
        }

        public static int MonitorCount() { return Screen.AllScreens.Length; }

        public static Rectangle BoundsForIndex(int index)
        {
            if (index < 0) return SystemInformation.VirtualScreen;
            Screen[] screens = Screen.AllScreens;
            // An index past the end falls back to the primary monitor.
            if (index >= screens.Length) return Screen.PrimaryScreen.Bounds;
            return screens[index].Bounds;
        }

        private struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiHeader;
            /// <summary>
            /// Holds the bmiColors space; with BI_RGB at 32 bits it holds no palette.
            /// </summary>
            public int m0, m1, m2;   // bmiColors
        }

        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        /// <summary>
        /// Mirrors the Win32 layout, and cbSize must be set before GetCursorInfo accepts it.
        /// </summary>
        private struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
