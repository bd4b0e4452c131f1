using System.Drawing;
using System.IO;
using System.Text;

namespace ClearRemote {
	// Pure window-geometry math.
	internal static class WindowFit {
		// How far to shrink a tall window: the design height minus the usable height,
		// capped at the design height of the shrinkable part minus its smallest height.
		public static int Shrink(int designHeight, int designPartHeight, int minPartHeight, int workAreaHeight) {
			// overflow is how far the window reaches past the work area. For example, with
			// design 900, work area 768, part 400 and minimum 300, the overflow is 132 and the cap
			// is 100, so the result is 100.
			int overflow = designHeight - workAreaHeight;
			if (overflow <= 0) return 0;
			int wantedShave = designPartHeight - minPartHeight;
			if (wantedShave <= 0) return 0;
			return overflow < wantedShave ? overflow : wantedShave;
		}

		// Pull a window back inside the work area.
		public static Rectangle Place(Rectangle bounds, Rectangle workArea) {
			var b = bounds;
			// A window at least as tall as the work area is top-aligned so its
			// top-left chrome stays reachable.
			if (b.Height >= workArea.Height) b.Y = workArea.Y;
			else if (b.Bottom > workArea.Bottom) b.Y = workArea.Bottom - b.Height;
			// This catches windows that start above the work area, which the bottom check does not
			// move.
			if (b.Y < workArea.Y) b.Y = workArea.Y;
			if (b.Width >= workArea.Width) b.X = workArea.X;
			else if (b.Right > workArea.Right) b.X = workArea.Right - b.Width;
			if (b.X < workArea.X) b.X = workArea.X;
			return b;
		}

		public static Rectangle Fit(Rectangle bounds, Rectangle workArea) {
			var b = bounds;
			// The size is clamped first so that Place only has to move the window. After clamping,
			// any oversize window ends up exactly work-area sized and is pinned to the top-left
			// corner.
			if (b.Width > workArea.Width) b.Width = workArea.Width;
			if (b.Height > workArea.Height) b.Height = workArea.Height;
			return Place(b, workArea);
		}
	}

	// Streaming wire format: frames prefixed with a 4-byte big-endian length.
	internal static class Wire {
		public const int MaxFrame = 32 * 1024 * 1024;

		public static bool ReadExact(Stream s, byte[] buf, int off, int len) {
			int got = 0;
			while (got < len) {
				int r = s.Read(buf, off + got, len - got);
				// Read returning 0 means the stream has ended, so a partly read block counts as
				// failure.
				if (r <= 0) return false;
				got += r;
			}
			return true;
		}
		public static void PutInt32(byte[] b, int off, int v) {
			b[off] = (byte)(v >> 24); b[off + 1] = (byte)(v >> 16);
			b[off + 2] = (byte)(v >> 8); b[off + 3] = (byte)v;
		}
		public static int GetInt32(byte[] b, int off) {
			// A first byte of 0x80 or more gives a negative value, which ReadFrame rejects.
			return (b[off] << 24) | (b[off + 1] << 16) | (b[off + 2] << 8) | b[off + 3];
		}
		public static void PutInt64(byte[] b, int off, ulong v) {
			for (int i = 0; i < 8; i++) b[off + i] = (byte)(v >> (56 - 8 * i));
		}
		public static void WriteFrame(Stream s, byte[] payload, int off, int len) {
			var hdr = new byte[4]; PutInt32(hdr, 0, len);
			s.Write(hdr, 0, 4);
			if (len > 0) s.Write(payload, off, len);
			s.Flush();
		}
		public static void WriteFrame(Stream s, byte[] payload) { WriteFrame(s, payload, 0, payload.Length); }
		// Returns null on end of stream; throws on a bad frame length.
		public static byte[] ReadFrame(Stream s) {
			var hdr = new byte[4];
			if (!ReadExact(s, hdr, 0, 4)) return null;
			int n = GetInt32(hdr, 0);
			if (n < 0 || n > MaxFrame) throw new IOException("bad frame length " + n);
			var buf = new byte[n];
			// A body cut short by end of stream is reported as null, the same as a clean end.
			if (n > 0 && !ReadExact(s, buf, 0, n)) return null;
			return buf;
		}
		public static void WriteStr(BinaryWriter w, string v) {
			if (v == null) v = "";
			var b = Encoding.UTF8.GetBytes(v);
			// BinaryWriter writes this length little-endian, unlike the big-endian frame header.
			w.Write(b.Length);
			w.Write(b);
		}
		public static string ReadStr(BinaryReader r) {
			int n = r.ReadInt32();
			if (n < 0 || n > 16 * 1024 * 1024) throw new IOException("bad string length " + n);
			// ReadBytes returns a shorter array if the stream ends early.
			return Encoding.UTF8.GetString(r.ReadBytes(n));
		}
		public static void WriteBlob(BinaryWriter w, byte[] b) {
			if (b == null) b = new byte[0];
			w.Write(b.Length);
			w.Write(b);
		}
		public static byte[] ReadBlob(BinaryReader r) {
			int n = r.ReadInt32();
			if (n < 0 || n > MaxFrame) throw new IOException("bad blob length " + n);
			return r.ReadBytes(n);
		}
	}
}
