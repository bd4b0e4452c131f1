/*
 * Reserves free disk space for incoming files and tracks it per volume, so concurrent transfers to
 * the same volume share one reserved-byte count. Reserve checks free space minus what other
 * transfers have already reserved, then adds its own count. Each Write re-checks free space from
 * time to time, writes, and moves the written bytes out of both the instance's remaining count and
 * the shared total. Dispose hands back whatever was not written. The static dictionary is guarded
 * by gate, while every count for a volume is read and changed only under that volume's Gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace ClearRemote
{
    /// <summary>
    /// 受信ファイルの保存先での空き容量の予約と書き込み済み byte 数の対応を一つに
    /// まとめる。複数の転送が同じ空きを共有するため、実際の保存先 volume ごとに
    /// 予約済み byte 数を共有する。書き込んだ分だけ予約を減らし、破棄時に残りの
    /// 予約を返す。
    /// </summary>
    internal sealed class FileSpaceReservation : IDisposable
    {
        /// <summary>
        /// 8L &lt;&lt; 20 = 8 MiB, the amount of written data after which the next Write checks
        /// free space again.
        /// </summary>
        internal const long ProbeIntervalBytes = 8L << 20;
        /// <summary>
        /// When set, Free uses it in place of FileService.FreeSpaceAt.
        /// </summary>
        internal static Func<string, long> FreeSpaceForTest;

        private sealed class VolumeSpace { public long Reserved; public readonly object Gate = new object(); }
        private static readonly object gate = new object();
        private static readonly Dictionary<string, VolumeSpace> volumes =
            new Dictionary<string, VolumeSpace>(StringComparer.OrdinalIgnoreCase);

        private readonly string directory;
        private readonly VolumeSpace space;
        private long remaining;
        private long bytesSinceProbe;
        private bool probedWrite;
        private bool disposed;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumePathName(string path, System.Text.StringBuilder volume, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetVolumeNameForVolumeMountPoint(string path, System.Text.StringBuilder volume, int size);

        /// <summary>
        /// Resolves the directory to the volume GUID name, falling back to the mount folder and
        /// then the path root. This gives a drive letter and a mount point for the same volume one
        /// shared entry, matched case-insensitively.
        /// </summary>
        internal static string VolumeKey(string dir)
        {
            string full = Path.GetFullPath(dir);
            System.Text.StringBuilder folder = new System.Text.StringBuilder(1024);
            System.Text.StringBuilder volume = new System.Text.StringBuilder(1024);
            if (GetVolumePathName(full, folder, folder.Capacity))
            {
                if (GetVolumeNameForVolumeMountPoint(folder.ToString(), volume, volume.Capacity))
                    return volume.ToString();
                return folder.ToString().TrimEnd('\\');
            }
            return Path.GetPathRoot(full).TrimEnd('\\');
        }

        private FileSpaceReservation(string dir, VolumeSpace volume, long count)
        {
            directory = dir;
            space = volume;
            remaining = count;
        }

        private static VolumeSpace SpaceFor(string volume)
        {
            lock (gate)
            {
                VolumeSpace space;
                // Entries are never removed, so a volume keeps its VolumeSpace once first seen.
                if (!volumes.TryGetValue(volume, out space)) { space = new VolumeSpace(); volumes.Add(volume, space); }
                return space;
            }
        }

        private static long Free(string dir)
        {
            return FreeSpaceForTest != null ? FreeSpaceForTest(dir) : FileService.FreeSpaceAt(dir);
        }

        public static FileSpaceReservation Reserve(string dir, long count)
        {
            return Reserve(dir, count, false);
        }

        /// <summary>
        /// 保存先での受信の予約。download = true のときは、ファイルの大きさに
        /// 加えて 32 MiB の余裕が残ることも確認する。</summary>
        public static FileSpaceReservation Reserve(string dir, long count, bool download)
        {
            VolumeSpace space = SpaceFor(VolumeKey(dir));
            lock (space.Gate)
            {
                long others = space.Reserved;
                long raw = Free(dir);
                // A negative raw value means free space is unknown and is kept as -1. Otherwise it
                // is reduced by other reservations, never below 0. Example: raw 100 MiB with 60
                // MiB reserved gives 40 MiB, so a 10 MiB download would leave 30 MiB, under the 32
                // MiB margin, and is refused.
                long free = raw < 0 ? -1L : Math.Max(0L, raw - others);
                bool ok = download
                    ? FileService.RoomFor(count, -1L) && (free < 0 || (count <= free && !(free - count < (32L << 20))))
                    : FileService.RoomFor(count, free);
                // Refuses any count that would overflow the shared total.
                if (!ok || count > long.MaxValue - others)
                    throw new IOException(download
                        ? "保存先の空き容量が不足しています（ファイルの大きさに加えて32 MiB必要です）。"
                        : FileService.WhyRefused(count, free));
                space.Reserved = others + count;
                return new FileSpaceReservation(dir, space, count);
            }
        }

        public bool ProbeDue(int count)
        {
            lock (space.Gate)
            {
                // Uses the same test as Write, so callers can tell whether the next Write of count
                // bytes will query free space.
                return !probedWrite || bytesSinceProbe + count >= ProbeIntervalBytes || count == remaining;
            }
        }

        public void Write(FileStream stream, byte[] bytes)
        {
            Write(stream, bytes, bytes.Length);
        }

        public void Write(FileStream stream, byte[] bytes, int count)
        {
            lock (space.Gate)
            {
                if (disposed || count < 0 || count > bytes.Length || count > remaining)
                    throw new IOException("受信サイズが予約を超えています。");
                // 最初の書き込み、8 MiB ごと、最後の書き込みで空き容量を確認する。
                long others = space.Reserved;
                if (!probedWrite || bytesSinceProbe + count >= ProbeIntervalBytes || count == remaining)
                {
                    long free = Free(directory);
                    if (free >= 0 && (free < others || free - others < (32L << 20)))
                        throw new IOException("転送中に受け取り先の空き容量が不足しました。");
                    bytesSinceProbe = 0;
                    probedWrite = true;
                }
                stream.Write(bytes, 0, count);
                stream.Flush();
                bytesSinceProbe += count;
                remaining -= count;
                // Removes only the written bytes from the shared total; the rest stays reserved
                // until later writes or Dispose.
                space.Reserved = others - count;
            }
        }

        public void Dispose()
        {
            lock (space.Gate)
            {
                // Repeated calls do nothing, so leftover bytes are returned only once.
                if (disposed) return;
                disposed = true;
                space.Reserved -= remaining;
                remaining = 0;
            }
        }
    }
}
