/*
 * Connect runs the client role and Accept the server role over an already open stream. Each
 * returns a channel only after the peer confirms the derived keys and, when a password is set,
 * after both sides prove it; any failure throws HandshakeException. Both roles hash the same hello
 * values into one transcript and derive four keys, which the client and server use crosswise.
 * After that, Send and Receive each hold their own lock and sequence counter, so one thread can
 * send while another receives.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ClearRemote
{
    /// <summary>
    /// Encrypted, authenticated channel over an established stream.
    /// Handshake: ECDH P-256 (ephemeral); both nonces and all negotiated parameters go into a SHA-256 transcript used for HKDF.
    /// Optional password: PBKDF2 (100000 iterations) key, proven by both sides via HMAC over the transcript.
    /// Records: IV(16) | ciphertext(AES-256-CBC/PKCS7) | HMAC-SHA256(32) over seq(8)|IV|ciphertext, encrypt-then-MAC.
    /// </summary>
    sealed class SecureChannel : IDisposable
    {
        public static readonly byte[] Magic = { 0x52, 0x44, 0x30, 0x31 }; // "RD01"
        public const byte ProtocolVersion = 1;
        public const int PasswordIterations = 100000;

        const int IvLen = 16, MacLen = 32, SaltLen = 16, NonceLen = 16;
        const byte StatusOk = 0, StatusAuthFailed = 1, StatusError = 2;

        readonly Stream stream;
        /// <summary>
        /// Outbound keys drive Send and inbound keys drive Receive; each side's outbound pair is
        /// the peer's inbound pair.
        /// </summary>
        readonly byte[] encOut, macOut, encIn, macIn;
        /// <summary>
        /// These per-direction record counters are never sent but are mixed into each MAC, so a
        /// dropped, replayed or reordered record fails verification.
        /// </summary>
        ulong seqOut, seqIn;
        bool disposed;
        /// <summary>
        /// Set from the password requirement; Connect and Accept return the channel only after both
        /// proofs pass, so true means the password was proven.
        /// </summary>
        public bool PasswordVerified { get; private set; }

        readonly object sendLock = new object();
        readonly object recvLock = new object();

        internal SecureChannel(Stream s, byte[] encOut, byte[] macOut, byte[] encIn, byte[] macIn, bool pwVerified)
        {
            this.stream = s;
            this.encOut = encOut; this.macOut = macOut;
            this.encIn = encIn; this.macIn = macIn;
            this.PasswordVerified = pwVerified;
        }

        // --- handshake helpers -------------------------------------------------

        static void SendRaw(Stream s, byte[] b) { Wire.WriteFrame(s, b); }
        /// <summary>
        /// Turns the null that marks end of stream into a HandshakeException, so handshake parsing
        /// never sees null.
        /// </summary>
        static byte[] RecvRaw(Stream s)
        {
            byte[] b = Wire.ReadFrame(s);
            if (b == null) throw new HandshakeException("接続が切断されました");
            return b;
        }

        /// <summary>
        /// Both roles must pass identical values here, or their keys differ and key confirmation
        /// fails; the last five bytes are the auth flag followed by the Int32 iteration count
        /// written at offset 1.
        /// </summary>
        static byte[] Transcript(byte[] cPub, byte[] cNonce, byte[] sPub, byte[] sNonce,
                                 bool requireAuth, byte[] salt, int iterations)
        {
            // Hash everything negotiated so that flipping any flag or salt breaks key derivation.
            byte flag = requireAuth ? (byte)1 : (byte)0;
            byte[] iterBytes = new byte[5];
            iterBytes[0] = flag;
            Wire.PutInt32(iterBytes, 1, iterations);
            return Crypto.Sha256(Crypto.Concat(cPub, cNonce, sPub, sNonce, salt, iterBytes));
        }

        /// <summary>
        /// Expands the ECDH output, with the transcript and a fixed label, into 128 bytes that are
        /// cut in order into four 32-byte keys: bytes 0–31 are client-to-server encryption, 32–63
        /// its MAC, 64–95 server-to-client encryption and 96–127 its MAC.
        /// </summary>
        static void SplitKeys(byte[] shared, byte[] transcript, out byte[] encC2S, out byte[] macC2S,
                              out byte[] encS2C, out byte[] macS2C)
        {
            byte[] okm = Crypto.Hkdf(shared, transcript, "ClearRemote v1 record keys", 128);
            encC2S = new byte[32]; macC2S = new byte[32]; encS2C = new byte[32]; macS2C = new byte[32];
            Buffer.BlockCopy(okm, 0, encC2S, 0, 32);
            Buffer.BlockCopy(okm, 32, macC2S, 0, 32);
            Buffer.BlockCopy(okm, 64, encS2C, 0, 32);
            Buffer.BlockCopy(okm, 96, macS2C, 0, 32);
        }

        // --- client side -------------------------------------------------------

        public static SecureChannel Connect(Stream s, string password)
        {
            // The magic goes out raw, ahead of the first frame; Accept starts by reading a frame,
            // so its caller must already have consumed these four bytes.
            s.Write(Magic, 0, 4);
            byte[] clientPub, clientNonce;
            using (Ecdh ecdh = new Ecdh())
            {
                clientPub = ecdh.Pub;
                byte[] hello;
                clientNonce = Crypto.Random(NonceLen);
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    w.Write(ProtocolVersion);
                    Wire.WriteBlob(w, clientPub);
                    w.Write(clientNonce);
                    w.Flush();
                    hello = ms.ToArray();
                }
                SendRaw(s, hello);

                // server hello
                byte ver; byte[] serverPub, serverNonce, salt; bool reqAuth; int iters;
                // Parsed in the order Accept writes: version, key blob, nonce, auth flag, 16-byte
                // salt, iteration count.
                using (MemoryStream ms = new MemoryStream(RecvRaw(s)))
                using (BinaryReader r = new BinaryReader(ms))
                {
                    ver = r.ReadByte();
                    if (ver != ProtocolVersion) throw new HandshakeException("相手のバージョンが違います (" + ver + ")");
                    serverPub = Wire.ReadBlob(r);
                    serverNonce = r.ReadBytes(NonceLen);
                    reqAuth = r.ReadByte() != 0;
                    salt = r.ReadBytes(SaltLen);
                    iters = r.ReadInt32();
                }
                if (reqAuth && String.IsNullOrEmpty(password))
                    throw new HandshakeException("この接続先はパスワードが必要です");
                // A given password is never dropped for a host that asks for none: only the real
                // host can prove it knows the password, so an impersonator could not be told apart.
                if (!reqAuth && !String.IsNullOrEmpty(password))
                    throw new HandshakeException("接続先がパスワードを求めていません（別のホストの可能性があります）");
                // The count comes from the peer, so it is bounded before PBKDF2 spends time on it.
                if (iters < 1000 || iters > 5000000) throw new HandshakeException("不正なハンドシェイクです");

                // Built from the values as received; Accept hashes what it sent, so any change in
                // transit leaves the two sides with different keys.
                byte[] transcript = Transcript(clientPub, clientNonce, serverPub, serverNonce, reqAuth, salt, iters);
                byte[] shared = ecdh.Shared(serverPub);
                byte[] encC2S, macC2S, encS2C, macS2C;
                SplitKeys(shared, transcript, out encC2S, out macC2S, out encS2C, out macS2C);
                // The channel is usable at once for the proof exchange below, but it is returned
                // only if that exchange succeeds.
                SecureChannel ch = new SecureChannel(s, encC2S, macC2S, encS2C, macS2C, reqAuth);
                if (reqAuth)
                {
                    // The server's fresh salt makes this 32-byte key, and both proofs, differ on
                    // every connection.
                    byte[] pwKey = Crypto.Pbkdf2(password, salt, iters, 32);
                    // The client proof goes first; the server answers only after checking it.
                    ch.Send(Crypto.HmacSha256(pwKey, Crypto.Concat(transcript, Encoding.ASCII.GetBytes("client"))));
                    byte[] result = ch.Receive();
                    if (result == null || result.Length < 1) throw new HandshakeException("接続が切断されました");
                    if (result[0] != StatusOk)
                    {
                        // A non-OK reply may carry a UTF-8 reason after the status byte, as
                        // SendStatus builds it; that reason becomes the exception message.
                        string m = result.Length > 1 ? Encoding.UTF8.GetString(result, 1, result.Length - 1) : "拒否されました";
                        throw new HandshakeException(m);
                    }
                    // Mutual authentication: verify the server also knows the password.
                    byte[] expect = Crypto.HmacSha256(pwKey, Crypto.Concat(transcript, Encoding.ASCII.GetBytes("server")));
                    // A successful reply must be exactly 33 bytes: the status byte plus the
                    // server's 32-byte HMAC.
                    if (result.Length != 1 + 32) throw new HandshakeException("不正な応答です");
                    byte[] given = new byte[32]; Buffer.BlockCopy(result, 1, given, 0, 32);
                    // The distinct "client" and "server" labels stop the server from passing by
                    // echoing the client's own proof back.
                    if (!Crypto.ConstantTimeEquals(expect, given))
                        throw new HandshakeException("接続先の認証に失敗しました（パスワード不一致、または別のホスト）");
                }
                else
                {
                    // Always require key confirmation, even when neither side has a password:
                    // a mismatch in negotiated parameters (e.g. tampered) leads to different
                    // transcripts and therefore unverifiable keys. No "connect to anything" mode.
                    byte[] confirm = ch.Receive();
                    // Getting this record at all confirms the keys, since Receive rejects any
                    // record whose MAC fails under this side's inbound key.
                    if (confirm == null || confirm.Length < 1) throw new HandshakeException("接続が切断されました");
                    if (confirm[0] != StatusOk)
                    {
                        string m = confirm.Length > 1 ? Encoding.UTF8.GetString(confirm, 1, confirm.Length - 1) : "拒否されました";
                        throw new HandshakeException(m);
                    }
                }
                return ch;
            }
        }

        // --- server side -------------------------------------------------------

        public static SecureChannel Accept(Stream s, string requiredPassword)
        {
            // Any non-empty password turns authentication on; the flag is sent in the hello and
            // hashed into the transcript.
            bool needPassword = !String.IsNullOrEmpty(requiredPassword);
            using (Ecdh ecdh = new Ecdh())
            {
                byte[] clientPub, clientNonce;
                using (MemoryStream ms = new MemoryStream(RecvRaw(s)))
                using (BinaryReader r = new BinaryReader(ms))
                {
                    byte ver = r.ReadByte();
                    if (ver != ProtocolVersion) throw new HandshakeException("相手のバージョンが違います (" + ver + ")");
                    clientPub = Wire.ReadBlob(r);
                    clientNonce = r.ReadBytes(NonceLen);
                }
                byte[] serverPub = ecdh.Pub;
                byte[] serverNonce = Crypto.Random(NonceLen);
                byte[] salt = Crypto.Random(SaltLen);
                int iters = PasswordIterations;
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    w.Write(ProtocolVersion);
                    Wire.WriteBlob(w, serverPub);
                    w.Write(serverNonce);
                    // The client refuses a flag that disagrees with whether it was given a
                    // password.
                    w.Write(needPassword ? (byte)1 : (byte)0);
                    w.Write(salt);
                    w.Write(iters);
                    w.Flush();
                    SendRaw(s, ms.ToArray());
                }
                byte[] transcript = Transcript(clientPub, clientNonce, serverPub, serverNonce, needPassword, salt, iters);
                byte[] shared = ecdh.Shared(clientPub);
                byte[] encC2S, macC2S, encS2C, macS2C;
                SplitKeys(shared, transcript, out encC2S, out macC2S, out encS2C, out macS2C);
                // Keys are passed crosswise compared with Connect: server-to-client keys are
                // outbound and client-to-server keys are inbound.
                SecureChannel ch = new SecureChannel(s, encS2C, macS2C, encC2S, macC2S, needPassword);
                if (needPassword)
                {
                    // This matches the client's key only when the passwords match, since the salt
                    // and count are the ones just sent.
                    byte[] pwKey = Crypto.Pbkdf2(requiredPassword, salt, iters, 32);
                    byte[] proof = ch.Receive();
                    byte[] expect = Crypto.HmacSha256(pwKey, Crypto.Concat(transcript, Encoding.ASCII.GetBytes("client")));
                    // A null proof, meaning the stream ended, takes the same failure path as a
                    // wrong one.
                    if (proof == null || !Crypto.ConstantTimeEquals(expect, proof))
                    {
                        // Sent before throwing so the client can report the reason instead of a
                        // bare disconnect.
                        ch.SendStatus(StatusAuthFailed, "パスワードが違います");
                        throw new HandshakeException("パスワード認証に失敗しました");
                    }
                    // Also prove we hold the password (mutual auth), bound to the transcript.
                    byte[] serverProof = Crypto.HmacSha256(pwKey, Crypto.Concat(transcript, Encoding.ASCII.GetBytes("server")));
                    byte[] reply = new byte[1 + 32];
                    reply[0] = StatusOk;
                    Buffer.BlockCopy(serverProof, 0, reply, 1, 32);
                    ch.Send(reply);
                }
                else
                {
                    // Key confirmation even without a password (see client side).
                    ch.Send(new byte[] { StatusOk });
                }
                return ch;
            }
        }

        /// <summary>
        /// Best-effort: it runs just before a handshake failure is thrown, so a send error is
        /// swallowed rather than replacing that HandshakeException.
        /// </summary>
        void SendStatus(byte status, string message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message ?? "");
            byte[] msg = new byte[1 + body.Length];
            msg[0] = status;
            Buffer.BlockCopy(body, 0, msg, 1, body.Length);
            try { Send(msg); } catch { }
        }

        // --- record layer ------------------------------------------------------

        public void Send(byte[] plaintext) { Send(plaintext, 0, plaintext.Length); }

        /// <summary>
        /// Each call produces one frame. Example: 20 plaintext bytes pad to 32 ciphertext bytes,
        /// giving a 16+32+32 = 80-byte record; an empty plaintext still yields one padding block,
        /// which makes a 64-byte record.
        /// </summary>
        public void Send(byte[] plaintext, int offset, int count)
        {
            lock (sendLock)
            {
                if (disposed) throw new ObjectDisposedException("SecureChannel");
                byte[] iv = Crypto.Random(IvLen);
                byte[] cipher;
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = encOut;
                    aes.IV = iv;
                    using (ICryptoTransform enc = aes.CreateEncryptor())
                        cipher = enc.TransformFinalBlock(plaintext, offset, count);
                }
                // The layout matches what Receive rebuilds: the 8-byte counter, then the IV at
                // offset 8, then the ciphertext from offset 24.
                byte[] macInput = new byte[8 + IvLen + cipher.Length];
                Wire.PutInt64(macInput, 0, seqOut);
                Buffer.BlockCopy(iv, 0, macInput, 8, IvLen);
                Buffer.BlockCopy(cipher, 0, macInput, 24, cipher.Length);
                byte[] mac = Crypto.HmacSha256(macOut, macInput);
                byte[] record = new byte[IvLen + cipher.Length + MacLen];
                Buffer.BlockCopy(iv, 0, record, 0, IvLen);
                Buffer.BlockCopy(cipher, 0, record, IvLen, cipher.Length);
                Buffer.BlockCopy(mac, 0, record, IvLen + cipher.Length, MacLen);
                Wire.WriteFrame(stream, record);
                // Advanced only after the frame is written, so a write that throws leaves the
                // counter where it was.
                seqOut++;
            }
        }

        /// <summary>Returns null on clean end-of-stream.</summary>
        public byte[] Receive()
        {
            lock (recvLock)
            {
                byte[] f = Wire.ReadFrame(stream);
                if (f == null) return null;
                // 64 bytes is the smallest record Send produces (IV, one padding block, MAC);
                // shorter frames are rejected before any MAC work.
                if (f.Length < IvLen + 16 + MacLen) throw new CryptographicException("記録が短すぎます");
                int cipherLen = f.Length - IvLen - MacLen;
                byte[] macInput = new byte[8 + IvLen + cipherLen];
                Wire.PutInt64(macInput, 0, seqIn);
                // IV and ciphertext are contiguous in the frame, so one copy places both after the
                // counter.
                Buffer.BlockCopy(f, 0, macInput, 8, IvLen + cipherLen);
                byte[] expect = Crypto.HmacSha256(macIn, macInput);
                byte[] got = new byte[MacLen];
                Buffer.BlockCopy(f, IvLen + cipherLen, got, 0, MacLen);
                // The constant-time MAC check comes before decryption, so altered ciphertext never
                // reaches the padding check.
                if (!Crypto.ConstantTimeEquals(expect, got))
                    throw new CryptographicException("改竄またはリプレイを検出しました");
                byte[] iv = new byte[IvLen];
                Buffer.BlockCopy(f, 0, iv, 0, IvLen);
                byte[] plain;
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = encIn;
                    aes.IV = iv;
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                        plain = dec.TransformFinalBlock(f, IvLen, cipherLen);
                }
                // Advances only once a record verifies and decrypts; a record that throws does not
                // consume a sequence number.
                seqIn++;
                return plain;
            }
        }

        /// <summary>
        /// Later Send calls throw ObjectDisposedException; errors from closing the stream are
        /// ignored.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            try { stream.Dispose(); } catch { }
        }

        // --- ECDH key pair (P-256) --------------------------------------------

        sealed class Ecdh : IDisposable
        {
            public ECDiffieHellmanCng Key;
            public byte[] Pub;
            public Ecdh()
            {
                // A 256-bit CNG key is on the P-256 curve; with Hash derivation and SHA-256 set,
                // DeriveKeyMaterial returns the 32-byte SHA-256 of the shared secret, which
                // SplitKeys then expands.
                Key = new ECDiffieHellmanCng(256)
                {
                    KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash,
                    HashAlgorithm = CngAlgorithm.Sha256
                };
                // Exported as an ECC public blob, the same format Shared imports from the peer.
                Pub = Key.PublicKey.ToByteArray();
            }
            public byte[] Shared(byte[] peerPub)
            {
                using (CngKey peer = CngKey.Import(peerPub, CngKeyBlobFormat.EccPublicBlob))
                    return Key.DeriveKeyMaterial(peer);
            }
            public void Dispose() { if (Key != null) Key.Dispose(); }
        }
    }
}
