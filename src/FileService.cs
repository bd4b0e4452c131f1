using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ClearRemote {
    // ファイル転送で使う小さな道具（大きさの表示、空き容量、名前の重なり回避、ハッシュ）。
    internal static class FileService {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceExW(string directory, out long freeForCaller, out long totalBytes, out long totalFree);

        public static string DescribeSize(long bytes) {
            if (bytes < 1024) return bytes + " バイト";
            string[] units = { "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unit = -1;
            do { value /= 1024; unit++; } while (value >= 1024 && unit < units.Length - 1);
            return value.ToString("F1") + " " + units[unit];
        }

        // free が負のときは空きが分からないので、大きさが正しいかだけを見る。
        public static bool RoomFor(long count, long free) {
            return count >= 0 && (free < 0 || count <= free);
        }

        public static string WhyRefused(long count, long free) {
            if (count < 0) return "受信サイズが不正です。";
            if (free >= 0 && count > free)
                return "保存先の空き容量が不足しています（必要 " + DescribeSize(count) + "／空き " + DescribeSize(free) + "）。";
            return "受信サイズが大きすぎます。";
        }

        // dir のあるドライブで使える空き容量。まだ無いフォルダは近い親で調べる。分からなければ -1。
        public static long FreeSpaceAt(string dir) {
            try {
                string d = Path.GetFullPath(dir);
                while (d != null && !Directory.Exists(d)) d = Path.GetDirectoryName(d);
                if (d == null) return -1;
                long free, total, totalFree;
                return GetDiskFreeSpaceExW(d, out free, out total, out totalFree) ? free : -1;
            } catch { return -1; }
        }

        // 同じ名前があれば「名前 (2).拡張子」「(3)」… の空いている名前にする。
        public static string UntakenPath(string path) {
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 2; ; i++) {
                string candidate = Path.Combine(dir, name + " (" + i + ")" + ext);
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
        }

        // 相手側のフォルダと名前をつなぐ。name が絶対パスでもフォルダの外には出ない（Path.Combine は使わない）。
        public static string Combine(string folder, string name) {
            return (folder ?? "").TrimEnd('\\', '/') + Path.DirectorySeparatorChar + name;
        }

        // ファイルの SHA-256（小文字16進、64文字）。
        public static string Sha256Of(string path) {
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024))
            using (var sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(s);
                var text = new StringBuilder(64);
                foreach (byte b in hash) text.Append(b.ToString("x2"));
                return text.ToString();
            }
        }
    }
}
