using System;
using System.Collections.Generic;
using System.IO;

namespace ClearRemote {
    // Wire values: fixed once, never renumbered; new names are only appended.
    internal enum MsgType : byte {
        Ping = 1, Pong = 2, Frame = 3, Cursor = 4, ScreenInfo = 5, ScreenLayout = 6,
        Clipboard = 7, ClipboardImage = 8, ClipboardFiles = 9,
        FileList = 10, FileListResult = 11, FileInfo = 12, FileGet = 13, FileChunk = 14, FileCancel = 15, FileFailed = 16,
        FilePutBegin = 17, FilePutChunk = 18, FilePutEnd = 19, FilePutAck = 20,
        Hint = 21, Notice = 22,
        MouseMove = 23, MouseButton = 24, MouseWheel = 25, Key = 26,
        TaskManager = 27, ShowDesktop = 28, UpdateNow = 29, SetConfig = 30, RequestKeyframe = 31,
    }

    // SendQueue lanes: a lower value is drained first.
    internal enum SendPriority { Control = 0, Normal = 1, Bulk = 2 }

    // In the order of the viewer's quality combo items (自動, 無劣化, 標準, 低帯域).
    internal enum QualityPreset { Auto = 0, Lossless = 1, Balanced = 2, LowBandwidth = 3 }

    [Flags]
    internal enum MouseButtonFlag : byte { None = 0, Left = 1, Right = 2, Middle = 4, X1 = 8, X2 = 16 }

    // In the order of ScreenCapturer.StockIds.
    internal enum CursorShape : byte {
        Arrow, IBeam, Wait, Cross, UpArrow, SizeNWSE, SizeNESW, SizeWE, SizeNS, SizeAll, No, Hand, AppStarting, Help
    }

    internal enum TileMode : byte { Raw = 0, Solid = 1, Palette4 = 2, Palette8 = 3, Jpeg = 4 }

    internal enum LicenseKind { None = 0, Personal, Corporate }

    internal enum FileEntryKind : byte { File = 0, Directory = 1, Drive = 2 }

    // One row of a remote folder listing (FileListResult).
    internal sealed class FileEntry {
        public FileEntryKind Kind;
        public string Name = "";
        public long Size;
        public long ModifiedUtcTicks;
    }

    // One file or folder of a copy. Name is relative to the copied selection, with \ separators.
    internal sealed class ClipboardFileEntry {
        public string Name = "";
        public string Path = "";
        public long Size;
        public bool IsDirectory;
        public long ModifiedUtcTicks;
    }

    // "The peer copied these files": Files holds the top-level plain files, Tree the top-level folders and all under them.
    internal sealed class ClipboardFileOffer {
        const int MinEntryBytes = 4 + 4 + 8 + 8 + 1;
        public string Token;
        public readonly List<ClipboardFileEntry> Files = new List<ClipboardFileEntry>();
        public readonly List<ClipboardFileEntry> Tree = new List<ClipboardFileEntry>();
        public int EntryCount { get { return Files.Count + Tree.Count; } }
        public long TotalBytes {
            get {
                long total = 0;
                foreach (var e in Files) total = Add(total, e.Size);
                foreach (var e in Tree) if (!e.IsDirectory) total = Add(total, e.Size);
                return total;
            }
        }
        static long Add(long total, long size) {
            if (size <= 0) return total;
            return total > long.MaxValue - size ? long.MaxValue : total + size;
        }

        public void Write(BinaryWriter w) {
            Wire.WriteStr(w, Token);
            WriteList(w, Files);
            WriteList(w, Tree);
        }
        static void WriteList(BinaryWriter w, List<ClipboardFileEntry> list) {
            w.Write(list.Count);
            foreach (var e in list) {
                Wire.WriteStr(w, e.Name);
                Wire.WriteStr(w, e.Path);
                w.Write(e.Size);
                w.Write(e.ModifiedUtcTicks);
                w.Write((byte)(e.IsDirectory ? 1 : 0));
            }
        }

        // A body that ends after the Files block has an empty Tree; bytes after the Tree block are ignored.
        public static ClipboardFileOffer Read(BinaryReader r) {
            var offer = new ClipboardFileOffer { Token = Wire.ReadStr(r) };
            ReadList(r, offer.Files);
            if (r.BaseStream.Position < r.BaseStream.Length) ReadList(r, offer.Tree);
            return offer;
        }
        static void ReadList(BinaryReader r, List<ClipboardFileEntry> list) {
            int count = r.ReadInt32();
            long remaining = r.BaseStream.Length - r.BaseStream.Position;
            if (count < 0 || count > remaining / MinEntryBytes) throw new IOException("bad entry count " + count);
            for (int i = 0; i < count; i++) {
                list.Add(new ClipboardFileEntry {
                    Name = Wire.ReadStr(r),
                    Path = Wire.ReadStr(r),
                    Size = r.ReadInt64(),
                    ModifiedUtcTicks = r.ReadInt64(),
                    IsDirectory = r.ReadByte() != 0,
                });
            }
        }
    }
}
