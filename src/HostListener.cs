using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ClearRemote
{
    /// <summary>
    /// このPCの待ち受け。接続ごとに先頭4バイトを見て、ネイティブの相手（"RD01"）かブラウザ（HTTP）かを分ける。
    /// </summary>
    internal sealed class HostListener : IDisposable
    {
        private readonly HostServices services;
        private readonly object gate = new object();
        private readonly List<HostSession> sessions = new List<HostSession>();
        private readonly List<WebSession> webSessions = new List<WebSession>();
        private TcpListener tcp;
        private int port;
        private int generation;
        private bool running, waiting, disposed;
        private string lastError;

        /// <summary>無料版で2台目を断るときの文。</summary>
        internal const string FreeLimitNotice = "この PC の ClearRemote は無料版のため、同時に接続できるのは 1 台までです。ほかの接続が終わってから、もう一度接続してください。";

        public HostListener(HostServices services)
        {
            this.services = services;
        }

        public bool IsRunning { get { lock (gate) { return running; } } }
        public bool IsWaitingForPort { get { lock (gate) { return waiting; } } }
        public string LastError { get { lock (gate) { return lastError; } } }
        public int Port { get { lock (gate) { return port != 0 ? port : services.Settings.Port; } } }
        public HostSession[] Sessions { get { lock (gate) { return sessions.ToArray(); } } }
        public WebSession[] WebSessions { get { lock (gate) { return webSessions.ToArray(); } } }

        /// <summary>待ち受けを開く。すでに開いていれば、新しいポートで開き直す（接続中のセッションはそのまま）。</summary>
        public void Start(int port)
        {
            lock (gate)
            {
                if (disposed) { return; }
                CloseSocket();
                this.port = port;
                generation++;
                waiting = false;
                lastError = null;
                TryBind(generation);
            }
        }

        // gate の中で呼ぶ
        private bool TryBind(int gen)
        {
            TcpListener t = new TcpListener(IPAddress.Any, port);
            try
            {
                t.Start();
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    if (!waiting)
                    {
                        waiting = true;
                        lastError = string.Format("ポート {0} は他のプログラムが使用中です。空くのを待っています…", port);
                        Log.Write(lastError);
                        new Thread(() => RetryLoop(gen)) { IsBackground = true, Name = "host-port-wait" }.Start();
                    }
                    return false;
                }
                waiting = false;
                lastError = ex.Message;
                Log.Write("ポート {0} で待ち受けできません: {1}", port, ex.Message);
                return false;
            }
            tcp = t;
            running = true;
            waiting = false;
            lastError = null;
            Log.Write("ポート {0} で待ち受けを始めました。", port);
            new Thread(() => AcceptLoop(t)) { IsBackground = true, Name = "host-accept" }.Start();
            return true;
        }

        private void RetryLoop(int gen)
        {
            while (true)
            {
                Thread.Sleep(2000);
                lock (gate)
                {
                    if (gen != generation || disposed || !waiting) { return; }
                    if (TryBind(gen)) { return; }
                }
            }
        }

        private void CloseSocket()
        {
            if (tcp != null)
            {
                try { tcp.Stop(); } catch { }
                tcp = null;
            }
            running = false;
        }

        /// <summary>待ち受けを閉じ、つながっている相手もすべて切る。</summary>
        public void Stop()
        {
            HostSession[] ss;
            WebSession[] ws;
            bool was;
            lock (gate)
            {
                was = running || waiting;
                generation++;
                CloseSocket();
                waiting = false;
                lastError = null;
                ss = sessions.ToArray();
                ws = webSessions.ToArray();
            }
            foreach (HostSession s in ss) { s.Stop(); }
            foreach (WebSession w in ws) { w.Stop(); }
            if (was) { Log.Write("待ち受けを止めました。"); }
            if (!disposed) { services.RaiseSessionsChanged(); }
        }

        public void Dispose()
        {
            Stop();
            lock (gate) { disposed = true; }
        }

        private void AcceptLoop(TcpListener t)
        {
            while (true)
            {
                TcpClient c;
                try
                {
                    c = t.AcceptTcpClient();
                }
                catch
                {
                    lock (gate) { if (tcp != t) { return; } }
                    Thread.Sleep(100);
                    continue;
                }
                new Thread(() => Handle(c)) { IsBackground = true, Name = "host-conn" }.Start();
            }
        }

        private void Handle(TcpClient c)
        {
            IPEndPoint remote = (IPEndPoint)c.Client.RemoteEndPoint;
            IPAddress address = NetInfo.Canonical(remote.Address);
            string endpoint = new IPEndPoint(address, remote.Port).ToString();
            AppSettings settings = services.Settings;
            if (!settings.AcceptConnections)
            {
                c.Close();
                return;
            }
            // パスワードが合っていても、社内LAN・VPN の外からは断る
            if (settings.PrivateNetworksOnly && !NetInfo.IsPrivate(address))
            {
                Log.Write("社内LAN・VPN の外からの接続を断りました: {0}", endpoint);
                c.Close();
                return;
            }
            PreAuthBudget.Lease lease;
            try { lease = PreAuthBudget.Acquire(); }
            catch (IOException ex)
            {
                Log.Write("{0} からの接続を断りました: {1}", endpoint, ex.Message);
                c.Close();
                return;
            }
            SecureChannel channel = null;
            try
            {
                c.NoDelay = true;
                NetworkStream ns = c.GetStream();
                ns.ReadTimeout = 20000;
                byte[] first = new byte[4];
                if (!Wire.ReadExact(ns, first, 0, 4)) { lease.Dispose(); c.Close(); return; }
                if (LooksLikeHttp(first))
                {
                    lease.Dispose();
                    WebSession.Serve(this, services, ns, remote, first);
                    return;
                }
                if (first[0] != SecureChannel.Magic[0] || first[1] != SecureChannel.Magic[1]
                    || first[2] != SecureChannel.Magic[2] || first[3] != SecureChannel.Magic[3])
                {
                    lease.Dispose();
                    c.Close();
                    return;
                }
                if (services.Settings.PasswordUnreadable)
                {
                    Log.Write("保存されたパスワードを読み取れないため、{0} からの接続を断りました。", endpoint);
                    lease.Dispose();
                    c.Close();
                    return;
                }
                PreAuthStream guarded = new PreAuthStream(ns);
                try
                {
                    channel = SecureChannel.Accept(guarded, services.Settings.Password);
                }
                catch (Exception ex)
                {
                    Log.Write("{0} からの接続を断りました（{1}）", endpoint, ex.Message);
                    lease.Dispose();
                    c.Close();
                    return;
                }
                guarded.Lift();
                lease.Dispose();
                // 相手は1秒ごとに Ping を送ってくるので、30秒なにも来なければ切れたとみなす
                ns.ReadTimeout = 30000;

                HostSession session = new HostSession(this, services, channel, c, endpoint);
                bool refuse, stopped;
                lock (gate)
                {
                    stopped = !running && !waiting;
                    refuse = !Licensing.IsPro && sessions.Count + webSessions.Count >= License.FreeConcurrentSessions;
                    if (!stopped && !refuse) { sessions.Add(session); }
                }
                if (stopped) { channel.Dispose(); c.Close(); return; }
                if (refuse)
                {
                    Log.Write("無料版の同時接続数を超えるため、{0} からの接続を断りました。", endpoint);
                    Refuse(channel, c, FreeLimitNotice);
                    return;
                }
                Log.Write("{0} から接続されました。", endpoint);
                session.Start();
                services.RaiseSessionsChanged();
            }
            catch (Exception ex)
            {
                lease.Dispose();
                Log.Write("{0} との接続でエラー: {1}", endpoint, ex.Message);
                try { if (channel != null) { channel.Dispose(); } } catch { }
                c.Close();
            }
        }

        // 相手の窓が開いて知らせを受け取れるようになってから（窓は開くと SetConfig を送る。最大10秒）、理由を伝えて閉じる
        private static void Refuse(SecureChannel channel, TcpClient c, string text)
        {
            try
            {
                c.GetStream().ReadTimeout = 10000;
                DateTime until = DateTime.UtcNow.AddSeconds(10);
                byte[] m;
                while (DateTime.UtcNow < until && (m = channel.Receive()) != null && m.Length > 0 && Msg.TypeOf(m) != MsgType.SetConfig) { }
                channel.Send(Msg.Build(MsgType.Notice, w => Wire.WriteStr(w, text)));
                c.Client.Shutdown(SocketShutdown.Send);
                // 相手が閉じるまで（最大1秒）読み捨てる。すぐ閉じると知らせが届く前に切れることがある
                NetworkStream ns = c.GetStream();
                ns.ReadTimeout = 1000;
                byte[] buf = new byte[4096];
                while (ns.Read(buf, 0, buf.Length) > 0) { }
            }
            catch { }
            try { channel.Dispose(); } catch { }
            c.Close();
        }

        private static bool LooksLikeHttp(byte[] b)
        {
            for (int i = 0; i < 4; i++)
            {
                if (!((b[i] >= 'A' && b[i] <= 'Z') || b[i] == ' ')) { return false; }
            }
            return b[0] != ' ';
        }

        internal void Remove(HostSession s)
        {
            bool removed;
            lock (gate) { removed = sessions.Remove(s); }
            if (removed && !disposed) { services.RaiseSessionsChanged(); }
        }

        internal bool AddWebSession(WebSession s)
        {
            lock (gate)
            {
                if (!Licensing.IsPro && sessions.Count + webSessions.Count >= License.FreeConcurrentSessions) { return false; }
                webSessions.Add(s);
            }
            services.RaiseSessionsChanged();
            return true;
        }

        internal void RemoveWebSession(WebSession s)
        {
            bool removed;
            lock (gate) { removed = webSessions.Remove(s); }
            if (removed && !disposed) { services.RaiseSessionsChanged(); }
        }

        /// <summary>
        /// 認証が済むまでの読み取りを PreAuthBudget.PerConnection バイトに抑える。
        /// フレームの長さ欄が残りを超えると、Wire.ReadFrame が大きな配列を確保する前に止める。
        /// </summary>
        private sealed class PreAuthStream : Stream
        {
            private readonly Stream inner;
            private readonly byte[] header = new byte[4];
            private int left = PreAuthBudget.PerConnection, headerGot, bodyLeft;
            private volatile bool lifted;

            public PreAuthStream(Stream inner) { this.inner = inner; }

            public void Lift() { lifted = true; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = inner.Read(buffer, offset, count);
                if (lifted || n <= 0) { return n; }
                left -= n;
                if (left < 0) { throw new IOException("認証前の受信が大きすぎます"); }
                for (int i = 0; i < n; i++)
                {
                    if (bodyLeft > 0)
                    {
                        int skip = Math.Min(bodyLeft, n - i);
                        bodyLeft -= skip;
                        i += skip - 1;
                        continue;
                    }
                    header[headerGot++] = buffer[offset + i];
                    if (headerGot < 4) { continue; }
                    headerGot = 0;
                    bodyLeft = Wire.GetInt32(header, 0);
                    if (bodyLeft < 0 || bodyLeft - (n - i - 1) > left) { throw new IOException("認証前の受信が大きすぎます"); }
                }
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
            public override void Flush() { inner.Flush(); }
            public override bool CanRead { get { return true; } }
            public override bool CanWrite { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }

            protected override void Dispose(bool disposing)
            {
                if (disposing) { inner.Dispose(); }
                base.Dispose(disposing);
            }
        }
    }
}
