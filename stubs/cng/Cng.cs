// 代替品: Windows CNG の P-256 ECDH（System.Core の ECDiffieHellmanCng / CngKey）。
// Mono には無いので、SecureChannel が呼ぶ部分だけをここに置き、曲線の計算は BouncyCastle.Cryptography に任せる。
// Windows 以外のビルドでだけ取り込まれる（ClearRemote.csproj）。
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace ClearRemote
{
    internal enum ECDiffieHellmanKeyDerivationFunction { Hash }

    internal sealed class CngAlgorithm
    {
        public static readonly CngAlgorithm Sha256 = new CngAlgorithm();
    }

    internal sealed class CngKeyBlobFormat
    {
        public static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat();
    }

    // ECCPUBLICBLOB: magic "ECK1"(LE) | cbKey=32(LE) | X(32) | Y(32)
    internal sealed class CngKey : IDisposable
    {
        internal static readonly ECDomainParameters P256 = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));
        const uint MagicP256 = 0x314B4345;
        internal ECPublicKeyParameters Key;

        /// <summary>
        /// The format argument is ignored and only a 72-byte P-256 public blob is accepted; the
        /// real CngKey.Import also handles other blob formats and the P-384 and P-521 curves.
        /// </summary>
        public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
        {
            if (blob == null || blob.Length != 72 || BitConverter.ToUInt32(blob, 0) != MagicP256 || BitConverter.ToInt32(blob, 4) != 32)
                throw new CryptographicException("不正な公開鍵です");
            byte[] point = new byte[65];
            point[0] = 4;
            Buffer.BlockCopy(blob, 8, point, 1, 64);
            return new CngKey { Key = new ECPublicKeyParameters(P256.Curve.DecodePoint(point), P256) };
        }

        internal static byte[] Blob(ECPublicKeyParameters k)
        {
            var q = k.Q.Normalize();
            byte[] blob = new byte[72];
            BitConverter.GetBytes(MagicP256).CopyTo(blob, 0);
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            BigIntegers.AsUnsignedByteArray(32, q.AffineXCoord.ToBigInteger()).CopyTo(blob, 8);
            BigIntegers.AsUnsignedByteArray(32, q.AffineYCoord.ToBigInteger()).CopyTo(blob, 40);
            return blob;
        }

        /// <summary>
        /// Does nothing here; the real CngKey releases a native key handle.
        /// </summary>
        public void Dispose() { }
    }

    internal sealed class ECDiffieHellmanCng : IDisposable
    {
        readonly AsymmetricCipherKeyPair pair;
        public ECDiffieHellmanKeyDerivationFunction KeyDerivationFunction { get; set; }
        public CngAlgorithm HashAlgorithm { get; set; }
        public PublicBlob PublicKey { get; private set; }

        /// <summary>
        /// keySize is ignored and the key is always P-256, whereas the real class uses the size
        /// (256, 384 or 521) to choose the curve.
        /// </summary>
        public ECDiffieHellmanCng(int keySize)
        {
            var gen = new ECKeyPairGenerator();
            gen.Init(new ECKeyGenerationParameters(CngKey.P256, new SecureRandom()));
            pair = gen.GenerateKeyPair();
            PublicKey = new PublicBlob(CngKey.Blob((ECPublicKeyParameters)pair.Public));
        }

        // Hash / SHA-256 の鍵導出 = 共有点の X 座標（32 バイト）の SHA-256
        public byte[] DeriveKeyMaterial(CngKey peer)
        {
            // The KeyDerivationFunction and HashAlgorithm properties are never read, so any
            // setting gives this SHA-256 result, whereas the real class derives with the function
            // and hash that were set.
            var agree = new ECDHBasicAgreement();
            agree.Init(pair.Private);
            byte[] z = BigIntegers.AsUnsignedByteArray(32, agree.CalculateAgreement(peer.Key));
            using (var sha = SHA256.Create()) return sha.ComputeHash(z);
        }

        public void Dispose() { }

        internal sealed class PublicBlob
        {
            readonly byte[] blob;
            public PublicBlob(byte[] b) { blob = b; }
            public byte[] ToByteArray() { return (byte[])blob.Clone(); }
        }
    }
}
