using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace ClearRemote {
    // Tile based frame differencing.
    // The screen is cut into 128x128 tiles; a tile whose hash matches what the viewer
    // already has is simply not sent.

    static class TileCodec {
        public const int TileSize = 128;

        [ThreadStatic] static uint[] tPalette;
        [ThreadStatic] static uint[] tHashKey;        // open addressed, capacity = HashSlots
        [ThreadStatic] static int[] tHashVal;
        [ThreadStatic] static byte[] tScratch;

        static ImageCodecInfo jpegCodec;
        static ImageCodecInfo JpegCodec() {
            if (jpegCodec == null) {
                foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders()) {
                    if (c.MimeType == "image/jpeg") { jpegCodec = c; break; }
                }
            }
            return jpegCodec;
        }

        //========================================================================
        //  DEFLATE helpers
        //========================================================================

        public static byte[] Deflate(byte[] data, int offset, int count) {
            using (MemoryStream ms = new MemoryStream(count / 2 + 64)) {
                // leaveOpen keeps the MemoryStream usable. The inner using must close first so the
                // final deflate block is written before ToArray.
                using (DeflateStream ds = new DeflateStream(ms, CompressionLevel.Fastest, true)) {
                    ds.Write(data, offset, count);
                }
                return ms.ToArray();
            }
        }

        public static void Inflate(byte[] src, int offset, int count, byte[] dst, int dstLen) {
            using (MemoryStream ms = new MemoryStream(src, offset, count, false))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress)) {
                int got = 0;
                // Read may return fewer bytes than asked for, so keep reading until the tile is
                // full or the stream ends. A short tile throws.
                while (got < dstLen) {
                    int n = ds.Read(dst, got, dstLen - got);
                    if (n <= 0) break;
                    got += n;
                }
                if (got != dstLen) throw new IOException("タイルの展開に失敗しました");
            }
        }

        //========================================================================
        //  Encoding
        //========================================================================

        // Fast tile hash. 64-bit FNV-1a over the tile, one multiply per 8 bytes.
        public static unsafe ulong HashTile(byte* basePtr, int stride, int x0, int y0, int cols, int rows) {
            const ulong prime = 0x100000001b3UL;
            ulong h = 0xcbf29ce484222325UL;
            int rowBytes = cols * 4;
            int qw = rowBytes / 8;
            for (int y = 0; y < rows; y++) {
                // Row pointers use long math so offsets past 2 GB on tall frames do not overflow
                // int.
                byte* row = basePtr + (long)(y0 + y) * stride + (long)x0 * 4;
                ulong* q = (ulong*)row;
                for (int i = 0; i < qw; i++) { h ^= q[i]; h *= prime; }
                // Odd widths leave 4 tail bytes: cols 35 gives 140 bytes, which is 17 words plus 4
                // bytes. Alpha is hashed here, unlike in the palette.
                for (int i = qw * 8; i < rowBytes; i++) { h ^= row[i]; h *= prime; }
            }
            return h;
        }

        // Build the palette for the tile. Returns the number of colours, or -1 if more than
        // 256 distinct colours are present.
        //
        // Open-addressed hash table in tHash{Key,Val} (power-of-two size), cleared per call.
        const int HashSlots = 1024;
        const int HashMask = HashSlots - 1;

        // ThreadStatic because the encoder fans tiles out across Parallel.For — one shared
        // hash table would serialise the whole capture loop.
        static unsafe int BuildPalette(byte* basePtr, int stride, int x0, int y0, int cols, int rows) {
            if (tPalette == null) {
                tPalette = new uint[257];
                tHashKey = new uint[HashSlots];
                tHashVal = new int[HashSlots];
            }
            Array.Clear(tHashKey, 0, HashSlots);

            int pn = 0;
            for (int y = 0; y < rows; y++) {
                uint* row = (uint*)(basePtr + (long)(y0 + y) * stride + (long)x0 * 4);
                for (int x = 0; x < cols; x++) {
                    // Ignore alpha.
                    uint colour = row[x] & 0x00FFFFFF;
                    // Colour is masked to 24 bits, so adding one never wraps, and zero stays free
                    // to mark an empty slot.
                    uint key = colour + 1u; // 0 is the empty-slot sentinel
                    // The multiplier scatters nearby colours; the shift keeps the top 12 bits and
                    // the mask folds them to 10, so the slot is always inside the 1024-entry
                    // table.
                    int idx = (int)((uint)((int)colour * unchecked((int)0x9E3779B1)) >> 20) & HashMask;
                    while (true) {
                        uint k = tHashKey[idx];
                        if (k == key) break;            // already in palette
                        if (k == 0) {
                            // At most 256 keys live in 1024 slots, so the probe loop always finds
                            // the key or an empty slot and ends.
                            if (pn == 256) return -1;   // too many colours — fall back
                            tHashKey[idx] = key;
                            tHashVal[idx] = pn;
                            tPalette[pn] = colour;
                            pn++;
                            break;
                        }
                        idx = (idx + 1) & HashMask;
                    }
                }
            }
            return pn;
        }

        // Only called after BuildPalette has filled the table on this thread; an unknown
        // colour maps to index 0.
        static int LookupPalette(uint colour) {
            uint key = colour + 1u;
            int idx = (int)((uint)((int)colour * unchecked((int)0x9E3779B1)) >> 20) & HashMask;
            while (true) {
                uint k = tHashKey[idx];
                if (k == key) return tHashVal[idx];
                if (k == 0) return 0;
                idx = (idx + 1) & HashMask;
            }
        }

        static byte[] Scratch(int need) {
            if (tScratch == null || tScratch.Length < need) tScratch = new byte[need];
            return tScratch;
        }

        // Encode one tile. Returns the payload and the mode used.
        public static unsafe byte[] EncodeTile(byte* basePtr, int stride, int x0, int y0, int cols, int rows, QualitySettings q, out TileMode mode) {
            // This must run first: it fills tPalette and the hash table that the palette encoders
            // read.
            int colours = BuildPalette(basePtr, stride, x0, y0, cols, rows);

            // JPEG is taken when there are too many colours for a palette or more than the
            // threshold. Without a JPEG encoder, a tile with over 256 colours falls through to
            // Raw.
            bool preferJpeg = q.AllowJpeg && (colours < 0 || colours > q.JpegColorThreshold) && JpegCodec() != null;
            if (preferJpeg) {
                mode = TileMode.Jpeg;
                return EncodeJpeg(basePtr, stride, x0, y0, cols, rows, q.JpegQuality);
            }

            if (colours == 1) {
                mode = TileMode.Solid;
                uint c = tPalette[0];
                return new byte[] { (byte)(c & 0xFF), (byte)((c >> 8) & 0xFF), (byte)((c >> 16) & 0xFF) };
            }

            if (colours > 0 && colours <= 16) {
                mode = TileMode.Palette4;
                return EncodePalette(basePtr, stride, x0, y0, cols, rows, colours, true);
            }

            if (colours > 0) {
                mode = TileMode.Palette8;
                return EncodePalette(basePtr, stride, x0, y0, cols, rows, colours, false);
            }

            // Busy colour tile — DEFLATE the raw RGB.
            mode = TileMode.Raw;
            int n = cols * rows * 3;
            byte[] raw = Scratch(n);
            int k = 0;
            for (int y = 0; y < rows; y++) {
                byte* row = basePtr + (long)(y0 + y) * stride + (long)x0 * 4;
                for (int x = 0; x < cols; x++) {
                    raw[k++] = row[x * 4];                   // B
                    raw[k++] = row[x * 4 + 1];               // G
                    raw[k++] = row[x * 4 + 2];               // R
                }
            }
            return Deflate(raw, 0, n);
        }

        static unsafe byte[] EncodePalette(byte* basePtr, int stride, int x0, int y0, int cols, int rows, int colours, bool fourBit) {
            int n = cols * rows;
            int idxBytes = fourBit ? (n + 1) / 2 : n;
            byte[] idx = Scratch(idxBytes);
            // The scratch buffer is per thread and reused across tiles, so it holds earlier data.
            Array.Clear(idx, 0, idxBytes);

            int p = 0;
            for (int y = 0; y < rows; y++) {
                uint* row = (uint*)(basePtr + (long)(y0 + y) * stride + (long)x0 * 4);
                for (int x = 0; x < cols; x++) {
                    int ci = LookupPalette(row[x] & 0x00FFFFFF);
                    if (fourBit) {
                        // High nibble first. An odd pixel count leaves the last low nibble zero.
                        if ((p & 1) == 0) idx[p >> 1] = (byte)(ci << 4);
                        else              idx[p >> 1] |= (byte)(ci & 0x0F);
                    } else {
                        idx[p] = (byte)ci;
                    }
                    p++;
                }
            }
            byte[] packed = Deflate(idx, 0, idxBytes);

            byte[] payload = new byte[1 + colours * 3 + packed.Length];
            // The count is stored minus one so that 256 fits in a byte. Example: 16 colours with a
            // 128x128 tile gives 1 + 48 bytes of palette, then 8192 index bytes before deflate.
            payload[0] = (byte)(colours - 1);
            int o = 1;
            for (int i = 0; i < colours; i++) {
                uint c = tPalette[i];
                payload[o++] = (byte)( c        & 0xFF);
                payload[o++] = (byte)((c >>  8) & 0xFF);
                payload[o++] = (byte)((c >> 16) & 0xFF);
            }
            Buffer.BlockCopy(packed, 0, payload, o, packed.Length);
            return payload;
        }

        static readonly object JpegGate = new object();

        static unsafe byte[] EncodeJpeg(byte* basePtr, int stride, int x0, int y0, int cols, int rows, long quality) {
            // This lock serialises every JPEG encode across the Parallel.For workers, so only the
            // palette and raw paths run fully in parallel.
            lock (JpegGate) {
                IntPtr ptr = (IntPtr)(basePtr + (long)y0 * stride + (long)x0 * 4);
                // The Bitmap wraps the caller's pixels in place using the source stride, so the
                // frame buffer must stay valid until it is disposed. Format32bppRgb ignores the
                // alpha byte.
                using (Bitmap tile = new Bitmap(cols, rows, stride, PixelFormat.Format32bppRgb, ptr))
                using (EncoderParameters prm = new EncoderParameters(1)) {
                    prm.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                    using (MemoryStream ms = new MemoryStream(8192)) {
                        tile.Save(ms, JpegCodec(), prm);
                        return ms.ToArray();
                    }
                }
            }
        }

        //========================================================================
        //  Decoding
        //========================================================================

        // Writes the tile into a locked 32bpp surface with alpha forced to 0xFF.
        public static unsafe void DecodeTile(byte[] payload, int offset, int length, TileMode mode, byte* dst, int dstStride, int x0, int y0, int cols, int rows) {
            switch (mode) {
            case TileMode.Solid: {
                uint c = 0xFF000000u | payload[offset] | ((uint)payload[offset + 1] << 8) | ((uint)payload[offset + 2] << 16);
                for (int y = 0; y < rows; y++) {
                    uint* row = (uint*)(dst + (long)(y0 + y) * dstStride + (long)x0 * 4);
                    for (int x = 0; x < cols; x++) row[x] = c;
                }
                break;
            }
            case TileMode.Palette4:
            case TileMode.Palette8: {
                bool fourBit = mode == TileMode.Palette4;
                int colours = payload[offset] + 1;
                int p = offset + 1;
                uint[] pal = new uint[colours];
                for (int i = 0; i < colours; i++) {
                    pal[i] = 0xFF000000u | payload[p] | ((uint)payload[p + 1] << 8) | ((uint)payload[p + 2] << 16);
                    p += 3;
                }
                int n = cols * rows;
                int idxBytes = fourBit ? (n + 1) / 2 : n;
                byte[] idx = new byte[idxBytes];
                Inflate(payload, p, offset + length - p, idx, idxBytes);

                int q = 0;
                for (int y = 0; y < rows; y++) {
                    uint* row = (uint*)(dst + (long)(y0 + y) * dstStride + (long)x0 * 4);
                    for (int x = 0; x < cols; x++) {
                        int ci = fourBit ? ((q & 1) == 0 ? (idx[q >> 1] >> 4) : (idx[q >> 1] & 0x0F)) : idx[q];
                        // An index past the palette paints opaque black instead of reading outside
                        // pal.
                        row[x] = ci < colours ? pal[ci] : 0xFF000000u;
                        q++;
                    }
                }
                break;
            }
            case TileMode.Raw: {
                int n = cols * rows * 3;
                byte[] raw = new byte[n];
                Inflate(payload, offset, length, raw, n);
                int q = 0;
                for (int y = 0; y < rows; y++) {
                    uint* row = (uint*)(dst + (long)(y0 + y) * dstStride + (long)x0 * 4);
                    for (int x = 0; x < cols; x++) {
                        row[x] = 0xFF000000u | raw[q] | ((uint)raw[q + 1] << 8) | ((uint)raw[q + 2] << 16);
                        q += 3;
                    }
                }
                break;
            }
            case TileMode.Jpeg: {
                using (MemoryStream ms = new MemoryStream(payload, offset, length, false))
                using (Bitmap bmp = new Bitmap(ms)) {
                    BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                    try {
                        byte* src = (byte*)(void*)bd.Scan0;
                        // Clamped to the smaller of the decoded image and the tile, so a
                        // mismatched JPEG cannot write past the tile.
                        int ch = Math.Min(rows, bmp.Height);
                        int cw = Math.Min(cols, bmp.Width);
                        for (int y = 0; y < ch; y++) {
                            uint* srcRow = (uint*)(src + (long)y * bd.Stride);
                            uint* dstRow = (uint*)(dst + (long)(y0 + y) * dstStride + (long)x0 * 4);
                            for (int x = 0; x < cw; x++) dstRow[x] = srcRow[x] | 0xFF000000u;
                        }
                    } finally {
                        bmp.UnlockBits(bd);
                    }
                }
                break;
            }
            default:
                throw new IOException("未知のタイル形式 " + (byte)mode);
            }
        }

        // Edge tiles hang off the right/bottom of the image.
        public static void TileGeometry(int width, int height, int tx, int ty, out int x0, out int y0, out int cols, out int rows) {
            x0 = tx * TileSize;
            y0 = ty * TileSize;
            // Width 1000 gives tile 7 at x0 896 with cols 104. Tiles beyond the image give zero or
            // negative sizes, which callers skip.
            cols = Math.Min(TileSize, width - x0);
            rows = Math.Min(TileSize, height - y0);
        }
    }

    // Host side — remembers what it last sent and only describes what changed.
    sealed class FrameEncoder {
        int width, height;
        int tilesX, tilesY;
        ulong[] prevHash;
        bool[] known;

        public int Width { get { return width; } }
        public int Height { get { return height; } }
        public int LastTileCount { get; private set; }
        public int LastByteCount { get; private set; }

        public void Configure(int w, int h) {
            // This reallocates only on a size change. The fresh known array is all false, so the
            // next Encode sends every tile.
            if (w == width && h == height && prevHash != null) return;
            width = w; height = h;
            tilesX = (w + TileCodec.TileSize - 1) / TileCodec.TileSize;
            tilesY = (h + TileCodec.TileSize - 1) / TileCodec.TileSize;
            prevHash = new ulong[tilesX * tilesY];
            known = new bool[tilesX * tilesY];
        }

        /// <summary>
        /// This forces every tile to be resent on the next Encode without changing the size.
        /// </summary>
        public void Invalidate() {
            if (known != null) Array.Clear(known, 0, known.Length);
        }

        // Returns null when the screen is identical in every respect — the caller can skip
        // the send entirely. Rows fan out across the thread pool; only the assembly step is
        // serial, since it needs to walk the results in order.
        public unsafe byte[] Encode(IntPtr bits, int stride, int frameId, bool keyframe, QualitySettings q) {
            byte* basePtr = (byte*)(void*)bits;
            int nTiles = tilesX * tilesY;

            byte[][] payloads = new byte[nTiles][];
            TileMode[] modes = new TileMode[nTiles];
            ulong[] hashes = new ulong[nTiles];
            bool[] send = new bool[nTiles];

            // Each row writes only its own indices, and prevHash and known are only read here, so
            // the arrays need no locking.
            Parallel.For(0, tilesY, delegate(int ty) {
                for (int tx = 0; tx < tilesX; tx++) {
                    int i = ty * tilesX + tx;
                    int x0, y0, cols, rows;
                    TileCodec.TileGeometry(width, height, tx, ty, out x0, out y0, out cols, out rows);
                    if (cols <= 0 || rows <= 0) continue;

                    ulong h = TileCodec.HashTile(basePtr, stride, x0, y0, cols, rows);
                    hashes[i] = h;
                    // A keyframe sends every tile, even unchanged ones.
                    if (keyframe || !known[i] || prevHash[i] != h) {
                        TileMode mode;
                        payloads[i] = TileCodec.EncodeTile(basePtr, stride, x0, y0, cols, rows, q, out mode);
                        modes[i] = mode;
                        send[i] = true;
                    }
                }
            });

            int count = 0, total = 0;
            for (int i = 0; i < nTiles; i++) if (send[i]) { count++; total += payloads[i].Length; }
            LastTileCount = count;
            LastByteCount = total;
            // LastTileCount and LastByteCount are already zero when null is returned.
            if (count == 0) return null;

            // The 16 bytes per tile cover its 9-byte header; 32 covers the 18-byte frame header.
            using (MemoryStream ms = new MemoryStream(total + count * 16 + 32))
            using (BinaryWriter w = new BinaryWriter(ms)) {
                w.Write((byte)MsgType.Frame);
                w.Write(frameId);
                w.Write(keyframe ? (byte)1 : (byte)0);
                w.Write(width); w.Write(height);
                w.Write(count);
                for (int ty = 0; ty < tilesY; ty++) {
                    for (int tx = 0; tx < tilesX; tx++) {
                        int i = ty * tilesX + tx;
                        if (!send[i]) continue;
                        // Tile headers are written in row-major order: tx and ty as int16, mode as
                        // a byte, then the length as int32, followed by the payload.
                        w.Write((short)tx); w.Write((short)ty);
                        w.Write((byte)modes[i]);
                        w.Write(payloads[i].Length);
                        w.Write(payloads[i]);
                    }
                }
                w.Flush();

                // Commit what the viewer now has.
                for (int i = 0; i < nTiles; i++) {
                    if (send[i]) { prevHash[i] = hashes[i]; known[i] = true; }
                    else if (known[i]) { prevHash[i] = hashes[i]; }
                }
                return ms.ToArray();
            }
        }

    }

    // Viewer side — keeps the last full image and patches it in place.
    sealed class FrameDecoder : IDisposable {
        readonly object gate = new object();

        public Bitmap Surface { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public Rectangle LastDirty { get; private set; }
        public int LastTileCount { get; private set; }

        public object Gate { get { return gate; } }

        // Returns true when the surface was (re)created and pointers must be refreshed.
        public unsafe bool Apply(byte[] message) {
            bool recreated = false;
            using (BinaryReader r = Msg.BodyOf(message)) {
                // Fields are read in the order FrameEncoder writes them after the type byte.
                r.ReadInt32(); r.ReadByte(); // frame id, keyframe flag
                int w = r.ReadInt32();
                int h = r.ReadInt32();
                int count = r.ReadInt32();

                // Readers of Surface should hold Gate, because the bitmap may be replaced or
                // locked here.
                lock (gate) {
                    if (Surface == null || Width != w || Height != h) {
                        if (Surface != null) Surface.Dispose();
                        Surface = new Bitmap(w, h, PixelFormat.Format32bppRgb);
                        Width = w; Height = h;
                        recreated = true;
                    }

                    int minX = int.MaxValue, minY = int.MaxValue, maxX = 0, maxY = 0;
                    BitmapData bd = Surface.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    try {
                        byte* basePtr = (byte*)(void*)bd.Scan0;
                        for (int n = 0; n < count; n++) {
                            int tx = r.ReadInt16();
                            int ty = r.ReadInt16();
                            TileMode mode = (TileMode)r.ReadByte();
                            int len = r.ReadInt32();
                            // The payload is read before any tile is skipped, so the reader stays
                            // aligned with the next tile header.
                            byte[] payload = r.ReadBytes(len);

                            int x0, y0, cols, rows;
                            if (tx < 0 || ty < 0) continue;
                            TileCodec.TileGeometry(w, h, tx, ty, out x0, out y0, out cols, out rows);
                            if (x0 < 0 || y0 < 0 || cols <= 0 || rows <= 0) continue;
                            TileCodec.DecodeTile(payload, 0, len, mode, basePtr, bd.Stride, x0, y0, cols, rows);
                            if (x0 < minX) minX = x0;
                            if (y0 < minY) minY = y0;
                            if (x0 + cols > maxX) maxX = x0 + cols;
                            if (y0 + rows > maxY) maxY = y0 + rows;
                        }
                    } finally {
                        Surface.UnlockBits(bd);
                    }
                    LastTileCount = count;
                    // LastDirty is the bounding box of all decoded tiles, or empty when none
                    // landed.
                    LastDirty = count > 0 && minX != int.MaxValue ? new Rectangle(minX, minY, maxX - minX, maxY - minY) : Rectangle.Empty;
                }
            }
            return recreated;
        }

        public void Dispose() {
            lock (gate) {
                if (Surface != null) { Surface.Dispose(); Surface = null; }
            }
        }
    }
}
