using System;
using System.Runtime.InteropServices;

namespace ClearRemote
{
    /// <summary>
    /// 「入力中はポインターを隠す」でカーソルが消えている間の形を求める（接続先側）。
    /// 前面のウィンドウのスレッドに入力をつないで GetCursor で読む。分からなければ矢印。
    /// </summary>
    internal static class HiddenCursorReader
    {
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
        [DllImport("user32.dll")]
        private static extern IntPtr GetCursor();

        public static CursorShape ShapeWhileHidden()
        {
            try
            {
                uint pid;
                uint thread = GetWindowThreadProcessId(GetForegroundWindow(), out pid);
                uint own = GetCurrentThreadId();
                IntPtr cursor = IntPtr.Zero;
                if (thread == 0 || thread == own)
                {
                    cursor = GetCursor();
                }
                else if (AttachThreadInput(own, thread, true))
                {
                    try { cursor = GetCursor(); }
                    finally { AttachThreadInput(own, thread, false); }
                }
                CursorShape shape;
                return ScreenCapturer.TryStockShape(cursor, out shape) ? shape : CursorShape.Arrow;
            }
            catch
            {
                return CursorShape.Arrow;
            }
        }
    }
}
