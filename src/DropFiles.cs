using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ClearRemote {
    // 受け取ったファイルを貼り付け先へ渡す CF_HDROP のメモリ（DROPFILES ＋ UTF-16 のパス列）。
    internal static class DropFiles {
        private const uint GMEM_MOVEABLE = 0x0002, GMEM_ZEROINIT = 0x0040;
        private const int HeaderSize = 20;   // DROPFILES: pFiles, pt.x, pt.y, fNC, fWide

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr handle);

        // 渡したあとはシステムのものになるので、ここでは解放しない。作れなければ IntPtr.Zero。
        public static IntPtr Build(IEnumerable<string> paths) {
            if (paths == null) return IntPtr.Zero;
            var text = new StringBuilder();
            foreach (string path in paths) {
                if (string.IsNullOrEmpty(path) || path.IndexOf('\0') >= 0) return IntPtr.Zero;
                text.Append(path).Append('\0');
            }
            if (text.Length == 0) return IntPtr.Zero;
            text.Append('\0');
            byte[] names = Encoding.Unicode.GetBytes(text.ToString());
            IntPtr handle = GlobalAlloc(GMEM_MOVEABLE | GMEM_ZEROINIT, (UIntPtr)(uint)(HeaderSize + names.Length));
            if (handle == IntPtr.Zero) return IntPtr.Zero;
            IntPtr block = GlobalLock(handle);
            if (block == IntPtr.Zero) { GlobalFree(handle); return IntPtr.Zero; }
            Marshal.WriteInt32(block, 0, HeaderSize);   // pFiles
            Marshal.WriteInt32(block, 16, 1);           // fWide
            Marshal.Copy(names, 0, block + HeaderSize, names.Length);
            GlobalUnlock(handle);
            return handle;
        }
    }
}
