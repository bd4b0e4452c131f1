/*
 * Holds the small shared types used by the networking code: a local address candidate, per-preset
 * quality numbers, helpers that frame a message as one type byte followed by a body, and an
 * exception for handshake failures.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ClearRemote
{
    // ローカルのアドレス候補（アダプター名と VPN／仮想の推定付き）
    internal sealed class LocalAddress
    {
        public string Address;
        public string AdapterName;
        public bool LikelyVpn;
        public bool LikelyVirtual;

        public override string ToString()
        {
            // For address A on adapter Wi-Fi with LikelyVpn set, this gives "A   (Wi-Fi / VPN)";
            // LikelyVirtual is not shown.
            return Address + "   (" + AdapterName + (LikelyVpn ? " / VPN" : "") + ")";
        }
    }

    internal struct QualitySettings
    {
        public bool AllowJpeg;
        public int JpegColorThreshold;
        public long JpegQuality;
        public int MaxFps;

        public static QualitySettings For(QualityPreset p)
        {
            QualitySettings s = new QualitySettings();
            // Any value other than Lossless and LowBandwidth, including undefined enum values,
            // gets the Balanced numbers; Lossless turns JPEG off and sets the colour threshold to
            // int.MaxValue.
            switch (p)
            {
                case QualityPreset.Lossless:
                    s.AllowJpeg = false;
                    s.JpegColorThreshold = int.MaxValue;
                    s.JpegQuality = 100;
                    s.MaxFps = 30;
                    break;
                case QualityPreset.LowBandwidth:
                    s.AllowJpeg = true;
                    s.JpegColorThreshold = 16;
                    s.JpegQuality = 70;
                    s.MaxFps = 8;
                    break;
                default: // Balanced
                    s.AllowJpeg = true;
                    s.JpegColorThreshold = 256;
                    s.JpegQuality = 92;
                    s.MaxFps = 20;
                    break;
            }
            return s;
        }
    }

    // メッセージ = 先頭 1 バイトの型 + 本文
    internal static class Msg
    {
        public static byte[] Build(MsgType type, Action<BinaryWriter> body)
        {
            using (MemoryStream ms = new MemoryStream(64))
            {
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    // The type byte goes first and the callback appends the body after it; Flush
                    // before ToArray makes sure buffered writer data has reached the stream.
                    w.Write((byte)type);
                    if (body != null) body.Invoke(w);
                    w.Flush();
                    return ms.ToArray();
                }
            }
        }

        public static byte[] Build(MsgType type)
        {
            return Build(type, null);
        }

        public static MsgType TypeOf(byte[] message)
        {
            // Precondition: message holds at least one byte; the byte is cast without checking
            // that it is a defined MsgType.
            return (MsgType)message[0];
        }

        public static BinaryReader BodyOf(byte[] message)
        {
            // The read-only stream wraps the same array from offset 1 without copying it, and a
            // one-byte message yields an empty body.
            return new BinaryReader(new MemoryStream(message, 1, message.Length - 1, false));
        }

    }

    internal sealed class HandshakeException : Exception
    {
        public HandshakeException(string message) : base(message)
        {
        }
    }
}
