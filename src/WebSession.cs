/*
 * Serves one browser client over a hand-rolled HTTP/1.1 loop: Serve reads requests one after
 * another from the stream, checks that a browser password is configured, and routes by method and
 * path. A correct POST /login creates a WebSession with a random token and registers it with the
 * listener. Later requests find the session by that token: /screen returns a JPEG from Snapshot,
 * /input feeds event lines to Apply, and /bye, the idle timer or the free-version time limit end
 * it through Stop. Stop runs once, removes the session from the listener, releases any buttons and
 * keys still held, and disposes the capturer. captureGate and inputGate keep this teardown from
 * interleaving with a capture or an input batch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ClearRemote {
    // One browser on the listening port, over plain HTTP. The page logs in with the browser
    // password and gets a token; screen images and input then carry the token in the URL.
    internal sealed class WebSession {
        /// <summary>
        /// The idle timer checks every 5 seconds, so a silent browser is dropped between 30 and
        /// about 35 seconds after its last request that carried the token.
        /// </summary>
        const int IdleMs = 30000;

        readonly HostListener listener;
        readonly string token;
        readonly object captureGate = new object();
        readonly object inputGate = new object();
        readonly Timer idleTimer;
        ScreenCapturer capturer;
        /// <summary>
        /// Screen bounds used by Apply to turn image pixels into screen coordinates; it starts as
        /// the whole virtual screen, so input that arrives before the first capture still maps, and
        /// Snapshot updates it only after a successful capture.
        /// </summary>
        Rectangle region;
        /// <summary>
        /// Buttons and keys the browser pressed but has not released yet, kept so Stop can release
        /// them and the host is not left with a key or button down.
        /// </summary>
        MouseButtonFlag heldButtons;
        readonly HashSet<ushort> heldKeys = new HashSet<ushort>();
        /// <summary>
        /// Tick count of the last request that carried this session's token; it is written on
        /// connection threads and read on the timer thread, hence the Volatile access.
        /// </summary>
        int lastSeen = Environment.TickCount;
        /// <summary>
        /// 0 while running and 1 once Stop has begun; Snapshot and Apply check it under their locks
        /// and do nothing after that.
        /// </summary>
        int stopped;
        /// <summary>
        /// Updated with Interlocked because any connection that presents the token can respond for
        /// this session.
        /// </summary>
        long bytesSent;

        public string RemoteEndpoint { get; private set; }
        public DateTime StartedAtUtc { get; private set; }
        public long BytesSent { get { return Interlocked.Read(ref bytesSent); } }

        WebSession(HostListener listener, string endpoint) {
            this.listener = listener;
            RemoteEndpoint = endpoint;
            StartedAtUtc = DateTime.UtcNow;
            // 16 random bytes become 32 uppercase hex characters once the dashes from
            // BitConverter.ToString are removed; Find compares this text exactly, so the browser
            // must echo it unchanged.
            token = BitConverter.ToString(Crypto.Random(16)).Replace("-", "");
            region = ScreenCapturer.BoundsForIndex(-1);
            // First fires after 5 seconds and then every 5 seconds, on a timer thread.
            idleTimer = new Timer(delegate {
                if (!Ticks.Within(Environment.TickCount, Volatile.Read(ref lastSeen), IdleMs)) {
                    Log.Write("ブラウザからの要求が途絶えたため切断します: " + RemoteEndpoint);
                    Stop();
                }
            }, null, 5000, 5000);
        }

        public void Stop() {
            // Only the first caller gets past this check, whether it is the idle timer, /bye or
            // the free-time limit; later calls return at once.
            if (Interlocked.Exchange(ref stopped, 1) != 0) return;
            idleTimer.Dispose();
            // After removal Find no longer returns this session, so later requests with its token
            // get the 403 disconnected reply.
            listener.RemoveWebSession(this);
            // Taken under inputGate, the same lock Apply holds, so a batch cannot press a key
            // after this release; Apply then sees stopped and does nothing.
            lock (inputGate) {
                foreach (MouseButtonFlag b in new[] { MouseButtonFlag.Left, MouseButtonFlag.Right, MouseButtonFlag.Middle })
                    if ((heldButtons & b) != 0) InputInjector.Button(b, false);
                heldButtons = MouseButtonFlag.None;
                foreach (ushort vk in heldKeys) InputInjector.Key(vk, 0, InputInjector.IsExtendedKey(vk), false);
                heldKeys.Clear();
            }
            // Under captureGate so the capturer is not disposed while Snapshot is still reading
            // its buffer.
            lock (captureGate) {
                if (capturer != null) { capturer.Dispose(); capturer = null; }
            }
            Log.Write("ブラウザの接続を終了しました: " + RemoteEndpoint);
        }

        // Runs on the connection's thread until the browser closes it; one request after another.
        public static void Serve(HostListener listener, HostServices services, Stream stream, IPEndPoint remote, byte[] firstBytes) {
            // Normalized address text, used in log lines and as the session's RemoteEndpoint.
            string endpoint = new IPEndPoint(NetInfo.Canonical(remote.Address), remote.Port).ToString();
            // Bytes the caller already read from the stream; they begin the first request's head,
            // so ReadRequest gets them once and they are cleared after the first request.
            byte[] prefix = firstBytes;
            try {
                while (true) {
                    string method, target; byte[] body; bool close;
                    if (!ReadRequest(stream, prefix, out method, out target, out body, out close)) return;
                    prefix = null;
                    // Read on every request, so a change to the setting takes effect on the next
                    // request; an empty password refuses the browser with an HTML page and ends
                    // the connection.
                    string webPassword = services.Settings.WebPassword;
                    if (string.IsNullOrEmpty(webPassword)) {
                        Log.Write("ブラウザ用パスワードが未設定のため、ブラウザからの接続を拒否しました: " + endpoint);
                        Respond(stream, 403, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(RefusedPage), null);
                        return;
                    }
                    // A token is recognized only when the query begins with "t="; everything after
                    // it is the token, so "/screen?t=AB12" gives path "/screen" and token "AB12".
                    // Any other query leaves the token null, and the protected paths then answer
                    // 403.
                    string path = target, t = null;
                    int q = target.IndexOf('?');
                    if (q >= 0) {
                        path = target.Substring(0, q);
                        if (target.Substring(q + 1).StartsWith("t=")) t = target.Substring(q + 3);
                    }
                    WebSession s = t == null ? null : Find(listener, t);
                    // Any request that carries a live token refreshes the idle clock, including
                    // GET / and unknown paths.
                    if (s != null) Volatile.Write(ref s.lastSeen, Environment.TickCount);

                    if (method == "GET" && path == "/") {
                        Respond(stream, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Page), null);
                    } else if (method == "POST" && path == "/login") {
                        // The page sends the password as the raw request body, decoded here as
                        // UTF-8.
                        if (!PasswordMatches(Encoding.UTF8.GetString(body), webPassword)) {
                            Log.Write("ブラウザからの接続を拒否しました（パスワードが違います）: " + endpoint);
                            Respond(stream, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("パスワードが違います"), null);
                        } else {
                            s = new WebSession(listener, endpoint);
                            if (!listener.AddWebSession(s)) {
                                // The constructor already started the idle timer, so it is
                                // disposed here; Stop is not used because the session was never
                                // added.
                                s.idleTimer.Dispose();
                                Log.Write("無料版の同時接続数を超えるため、ブラウザからの接続を断りました: " + endpoint);
                                Respond(stream, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(HostListener.FreeLimitNotice), null);
                            } else {
                                Log.Write("ブラウザから接続されました: " + endpoint);
                                Respond(stream, 200, "text/plain", Encoding.ASCII.GetBytes(s.token), s);
                            }
                        }
                    } else if (path == "/screen" || path == "/input" || path == "/bye") {
                        if (s == null) {
                            Respond(stream, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("切断されました"), null);
                        } else if (path == "/screen" && !Licensing.IsPro && DateTime.UtcNow - s.StartedAtUtc >= License.FreeSessionLimit) {
                            Log.Write("無料版の制限時間に達したため、ブラウザの接続を切断します: " + endpoint);
                            s.Stop();
                            Respond(stream, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(string.Format("無料版のため、1回の接続は{0}分までです。ページを読み込み直すと、もう一度接続できます。", (int)License.FreeSessionLimit.TotalMinutes)), null);
                        } else if (path == "/screen") {
                            byte[] jpeg = s.Snapshot();
                            // A failed capture gives 503 with an empty body; the page retries
                            // after 500 ms.
                            if (jpeg == null) Respond(stream, 503, "text/plain", new byte[0], s);
                            else Respond(stream, 200, "image/jpeg", jpeg, s);
                        } else if (path == "/bye") {
                            s.Stop();
                            Respond(stream, 204, null, null, null);
                        } else if (!services.Settings.AllowInput) {
                            Respond(stream, 403, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("この PC では、マウス／キーボードでの操作が許可されていません（表示のみ）"), s);
                        } else {
                            s.Apply(Encoding.ASCII.GetString(body));
                            Respond(stream, 204, null, null, s);
                        }
                    } else {
                        Respond(stream, 404, "text/plain", new byte[0], null);
                    }
                    // A "Connection: close" header in the request ends the loop after its response
                    // is sent.
                    if (close) return;
                }
            } catch (Exception ex) {
                // IOException and ObjectDisposedException are how a closed or dropped connection
                // surfaces, and ReadRequest also uses IOException for bad requests, so none of
                // these are logged; anything else, such as a non-numeric Content-Length, is
                // logged.
                if (!(ex is IOException || ex is ObjectDisposedException)) Log.Write("ブラウザ接続のエラー: " + endpoint + " " + ex.Message);
            } finally {
                try { stream.Close(); } catch { }
            }
        }

        static WebSession Find(HostListener listener, string t) {
            // Linear scan over the listener's live sessions with an exact ordinal match; null once
            // a session has been removed by Stop.
            foreach (WebSession s in listener.WebSessions) if (s.token == t) return s;
            return null;
        }

        static bool PasswordMatches(string given, string password) {
            // Comparing SHA-256 digests means ConstantTimeEquals always receives two 32-byte
            // arrays, whatever the lengths of the two strings.
            return Crypto.ConstantTimeEquals(Crypto.Sha256(Encoding.UTF8.GetBytes(given)), Crypto.Sha256(Encoding.UTF8.GetBytes(password)));
        }

        // The whole virtual screen as a JPEG, or null when it cannot be captured right now.
        byte[] Snapshot() {
            lock (captureGate) {
                // Returns null after Stop, which Serve turns into a 503.
                if (Volatile.Read(ref stopped) != 0) return null;
                // Created on the first /screen request and kept until Stop; on a failed capture it
                // is Reset rather than recreated.
                if (capturer == null) capturer = new ScreenCapturer();
                // Bounds are re-read on every call so changes in monitor layout reach the next
                // image.
                Rectangle r = ScreenCapturer.BoundsForIndex(-1);
                capturer.SetBounds(r);
                if (!capturer.Capture()) { capturer.Reset(); return null; }
                region = r;
                // This Bitmap constructor wraps the capturer's pixel memory instead of copying it,
                // so the JPEG must be encoded while captureGate is still held; 32bppRgb ignores
                // the fourth byte of each pixel.
                using (Bitmap bmp = new Bitmap(capturer.Width, capturer.Height, capturer.Stride, PixelFormat.Format32bppRgb, capturer.Bits))
                using (MemoryStream ms = new MemoryStream()) {
                    bmp.Save(ms, ImageFormat.Jpeg);
                    return ms.ToArray();
                }
            }
        }

        // One event a line, coordinates in image pixels: "m x y", "b x y button down", "w x y delta", "k keyCode down".
        void Apply(string events) {
            lock (inputGate) {
                if (Volatile.Read(ref stopped) != 0) return;
                // Copied once so every event in the batch uses the same mapping.
                Rectangle r = region;
                foreach (string line in events.Split('\n')) {
                    // Trim drops a trailing '\r' and spaces; an empty line yields one empty field
                    // and is skipped by the length checks below.
                    string[] f = line.Trim().Split(' ');
                    int[] n = new int[f.Length];
                    // One non-integer field abandons the rest of the batch; events earlier in the
                    // batch stay applied. n[0] is never parsed and stays 0.
                    for (int i = 1; i < f.Length; i++) if (!int.TryParse(f[i], out n[i])) return;
                    // The browser's key code is passed straight through as the virtual-key code,
                    // truncated to 16 bits; "k 65 1" presses key 65 and records it in heldKeys,
                    // and "k 65 0" releases it and drops it.
                    if (f[0] == "k" && f.Length == 3) {
                        ushort vk = (ushort)n[1];
                        InputInjector.Key(vk, 0, InputInjector.IsExtendedKey(vk), n[2] != 0);
                        if (n[2] != 0) heldKeys.Add(vk); else heldKeys.Remove(vk);
                        continue;
                    }
                    // Lines with fewer than three fields carry no coordinates; any line with three
                    // or more, including an unknown letter, still moves the pointer on the next
                    // line.
                    if (f.Length < 3) continue;
                    // Coordinates are clamped into the region; with a 1920x1080 region at (0,0),
                    // "m 5000 -3" moves to (1919, 0).
                    InputInjector.MoveTo(r.Left + Math.Max(0, Math.Min(r.Width - 1, n[1])), r.Top + Math.Max(0, Math.Min(r.Height - 1, n[2])));
                    if (f[0] == "b" && f.Length == 5) {
                        // Browser pointer button numbers: 0 is left, 1 middle, 2 right; any other
                        // number is ignored after the pointer has already moved.
                        MouseButtonFlag b = n[3] == 0 ? MouseButtonFlag.Left : n[3] == 1 ? MouseButtonFlag.Middle : n[3] == 2 ? MouseButtonFlag.Right : MouseButtonFlag.None;
                        if (b == MouseButtonFlag.None) continue;
                        InputInjector.Button(b, n[4] != 0);
                        if (n[4] != 0) heldButtons |= b; else heldButtons &= ~b;
                    } else if (f[0] == "w" && f.Length == 4) {
                        // The delta is passed unchanged; the page sends +120 or -120 per wheel
                        // event.
                        InputInjector.Wheel(n[3], false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when the stream ends before a complete head, which is how a browser
        /// closing an idle keep-alive connection ends Serve; malformed or oversized requests throw
        /// IOException instead.
        /// </summary>
        static bool ReadRequest(Stream stream, byte[] prefix, out string method, out string target, out byte[] body, out bool close) {
            method = target = null; body = null; close = false;
            MemoryStream head = new MemoryStream();
            if (prefix != null) head.Write(prefix, 0, prefix.Length);
            // The head is read one byte at a time so no bytes past the blank line are consumed,
            // leaving the body, and any next request, in the stream.
            while (!EndsWithBlankLine(head)) {
                int b = stream.ReadByte();
                if (b < 0) return false;
                // A head longer than 16384 bytes is rejected.
                if (head.Length >= 16384) throw new IOException("要求ヘッダが大きすぎます");
                head.WriteByte((byte)b);
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            // A request line such as "POST /login HTTP/1.1" splits into three parts; fewer is not
            // treated as HTTP.
            string[] first = lines[0].Split(' ');
            if (first.Length < 3) throw new IOException("HTTP の要求ではありません");
            method = first[0]; target = first[1];
            int length = 0;
            for (int i = 1; i < lines.Length; i++) {
                int c = lines[i].IndexOf(':');
                if (c < 0) continue;
                string name = lines[i].Substring(0, c).Trim().ToLowerInvariant(), value = lines[i].Substring(c + 1).Trim();
                // A missing Content-Length means an empty body; if it appears more than once the
                // last one wins, and a non-numeric value throws FormatException.
                if (name == "content-length") length = int.Parse(value);
                // Only an exact "close" (any case) ends the connection after the reply; otherwise
                // the connection is kept for the next request.
                if (name == "connection" && value.ToLowerInvariant() == "close") close = true;
            }
            // Negative lengths and bodies over 64 KiB are refused before any buffer is allocated.
            if (length < 0 || length > 65536) throw new IOException("要求の本文が大きすぎます");
            body = new byte[length];
            Wire.ReadExact(stream, body, 0, length);
            return true;
        }

        static bool EndsWithBlankLine(MemoryStream m) {
            long n = m.Length;
            if (n < 4) return false;
            // GetBuffer returns the stream's internal array, which can be longer than the data, so
            // the indexes are taken from Length.
            byte[] b = m.GetBuffer();
            return b[n - 4] == '\r' && b[n - 3] == '\n' && b[n - 2] == '\r' && b[n - 1] == '\n';
        }

        static void Respond(Stream stream, int status, string type, byte[] body, WebSession s) {
            // Any status not named here, in practice 503, is labeled Service Unavailable.
            string reason = status == 200 ? "OK" : status == 204 ? "No Content" : status == 403 ? "Forbidden" : status == 404 ? "Not Found" : "Service Unavailable";
            StringBuilder h = new StringBuilder();
            h.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            if (type != null) h.Append("Content-Type: ").Append(type).Append("\r\n");
            // Content-Length is always sent, even 0, so the browser can find the end of each reply
            // on a kept-alive connection.
            h.Append("Content-Length: ").Append(body == null ? 0 : body.Length).Append("\r\n");
            // no-store keeps the browser from reusing a cached image for the same /screen URL.
            h.Append("Cache-Control: no-store\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(h.ToString());
            // Only replies that pass a session are counted, header included; refusals and 404s
            // pass null and are not counted.
            if (s != null) Interlocked.Add(ref s.bytesSent, head.Length + (body == null ? 0 : body.Length));
            stream.Write(head, 0, head.Length);
            if (body != null) stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Sent with 403 when no browser password is configured.
        /// </summary>
        const string RefusedPage = "<!DOCTYPE html><html lang='ja'><head><meta charset='utf-8'><title>ClearRemote</title></head><body><p>この PC はブラウザからの接続を受け付けていません（ブラウザ用パスワードが未設定です）。</p></body></html>";

        /// <summary>
        /// Client page: login posts the password and keeps the returned token. It requests the next
        /// /screen only after the previous image has loaded, 50 ms later; a 403 ends polling, and
        /// any other non-200 reply retries after 500 ms. Input events are queued and a new move
        /// replaces a queued move at the end. Only one /input POST is in flight, with queued events
        /// joined by '\n'. Pointer positions are scaled from the displayed size to the image's
        /// natural size, matching the image pixels Apply expects. On pagehide a beacon POSTs /bye,
        /// which Serve accepts with any method.
        /// </summary>
        const string Page = @"<!DOCTYPE html>
<html lang='ja'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'>
<title>ClearRemote</title>
<style>
body{margin:0;font-family:sans-serif;background:#222;color:#eee}
#login{padding:2em;text-align:center}
#login input,#login button{font-size:1.2em;margin:.3em}
#msg{padding:.3em;text-align:center}
#screen{display:none;margin:0 auto;max-width:100%;max-height:100vh;touch-action:none;user-select:none;-webkit-user-select:none}
</style></head><body>
<form id='login'><p>ブラウザ用パスワードを入れてください</p><input id='pw' type='password' autofocus><button>接続</button></form>
<div id='msg'></div>
<img id='screen' draggable='false' alt=''>
<script>
var tok='',q=[],busy=false,shown=null,w=0,h=0;
var img=document.getElementById('screen'),msg=document.getElementById('msg'),form=document.getElementById('login');
form.onsubmit=function(e){
    e.preventDefault();
    fetch('/login',{method:'POST',body:document.getElementById('pw').value}).then(function(r){
        if(r.status!=200){r.text().then(function(t){msg.textContent=t||'接続できませんでした';});return;}
        r.text().then(function(t){tok=t;form.style.display='none';msg.textContent='';img.style.display='block';next();});
    }).catch(function(){msg.textContent='接続できませんでした';});
};
function end(){tok='';msg.textContent='切断されました';}
function next(){
    if(!tok)return;
    fetch('/screen?t='+tok).then(function(r){
        if(r.status==403){end();r.text().then(function(t){msg.textContent=t;});return;}
        if(r.status!=200){setTimeout(next,500);return;}
        r.blob().then(function(b){
            var u=URL.createObjectURL(b);
            img.onload=img.onerror=function(){w=img.naturalWidth||w;h=img.naturalHeight||h;if(shown)URL.revokeObjectURL(shown);shown=u;setTimeout(next,50);};
            img.src=u;
        });
    }).catch(end);
}
function pos(e){
    var r=img.getBoundingClientRect();
    return Math.round((e.clientX-r.left)*w/r.width)+' '+Math.round((e.clientY-r.top)*h/r.height);
}
function send(s){
    if(!tok||!w)return;
    if(s.charAt(0)=='m'&&q.length&&q[q.length-1].charAt(0)=='m')q.pop();
    q.push(s);flush();
}
function flush(){
    if(busy||!q.length)return;
    busy=true;var body=q.join('\n');q=[];
    fetch('/input?t='+tok,{method:'POST',body:body}).then(function(r){
        busy=false;
        if(r.status!=204)r.text().then(function(t){msg.textContent=t;});
        flush();
    }).catch(function(){busy=false;});
}
img.onpointermove=function(e){send('m '+pos(e));};
img.onpointerdown=function(e){e.preventDefault();img.setPointerCapture(e.pointerId);send('b '+pos(e)+' '+e.button+' 1');};
img.onpointerup=function(e){send('b '+pos(e)+' '+e.button+' 0');};
img.oncontextmenu=function(e){e.preventDefault();};
img.onwheel=function(e){e.preventDefault();send('w '+pos(e)+' '+(e.deltaY<0?120:-120));};
document.onkeydown=function(e){if(!tok)return;e.preventDefault();send('k '+e.keyCode+' 1');};
document.onkeyup=function(e){if(!tok)return;e.preventDefault();send('k '+e.keyCode+' 0');};
window.addEventListener('pagehide',function(){if(tok)navigator.sendBeacon('/bye?t='+tok);});
</script></body></html>";
    }
}
