/*
 * Exercises the host's browser path by starting a HostListener on a loopback port and speaking raw
 * HTTP/1.1 to it over a TcpClient. Each test gets a fresh fixture that accepts connections from
 * any network and holds separate native and browser passwords. Tests log in with POST /login to
 * get a token, which later /screen, /input and /bye requests carry as the t query value. They then
 * check status codes, the session list, the change counter and side effects such as the pointer
 * position, each on its own port.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ClearRemote;
using Xunit;

namespace ClearRemote.Tests
{
    // ブラウザ経路（素の HTTP を 127.0.0.1 へ）。ポートは 15600-15699。
    public class WebTests : IDisposable
    {
        readonly HostServices services = new HostServices();
        readonly HostListener listener;
        /// <summary>
        /// Counted with Interlocked so increments raised from other threads are not lost.
        /// </summary>
        int changes;

        public WebTests()
        {
            Log.FilePath = "/tmp/web/test.log";
            services.Settings.AcceptConnections = true;
            services.Settings.PrivateNetworksOnly = false;
            // The native and browser passwords differ so a test can show that the native one is
            // refused at /login.
            services.Settings.SetPassword("native");
            services.Settings.SetWebPassword("browser");
            services.SessionsChanged += () => Interlocked.Increment(ref changes);
            listener = new HostListener(services);
        }

        public void Dispose() { listener.Dispose(); }

        /// <summary>
        /// Sends one request with Connection: close and Content-Length always set (0 for a null
        /// body), then reads until the server closes the socket so the whole response is in memory
        /// before parsing.
        /// </summary>
        static int Http(int port, string method, string path, string body, out string type, out byte[] content)
        {
            using (var c = new TcpClient("127.0.0.1", port))
            {
                var s = c.GetStream();
                // Bounds CopyTo at ten seconds if the server never closes the connection.
                s.ReadTimeout = 10000;
                byte[] b = Encoding.UTF8.GetBytes(body ?? "");
                byte[] head = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: x\r\nConnection: close\r\nContent-Length: " + b.Length + "\r\n\r\n");
                s.Write(head, 0, head.Length);
                s.Write(b, 0, b.Length);
                var all = new MemoryStream();
                s.CopyTo(all);
                // ASCII maps one byte to one char, so indexes found in this text are also byte
                // offsets into the raw buffer.
                string text = Encoding.ASCII.GetString(all.ToArray());
                int end = text.IndexOf("\r\n\r\n");
                type = null;
                foreach (string line in text.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.None))
                    if (line.StartsWith("Content-Type: ")) type = line.Substring(14);
                // The body is copied from the raw bytes, not the text, so binary JPEG data
                // survives; e.g. a 100-byte response whose blank line starts at 60 yields 36 body
                // bytes from offset 64.
                content = new byte[all.Length - end - 4];
                Array.Copy(all.ToArray(), end + 4, content, 0, content.Length);
                // The status line "HTTP/1.1 204 No Content" splits on spaces to give "204".
                return int.Parse(text.Split(' ')[1]);
            }
        }

        static int Http(int port, string method, string path, string body = null)
        {
            string type; byte[] content;
            return Http(port, method, path, body, out type, out content);
        }

        string Login(int port)
        {
            string type; byte[] token;
            Assert.Equal(200, Http(port, "POST", "/login", "browser", out type, out token));
            // The token is the entire body of the successful login response.
            return Encoding.ASCII.GetString(token);
        }

        [Fact]
        public void EmptyBrowserPasswordRefusesEveryRequest()
        {
            // With an empty browser password even the login page and the login itself get 403.
            services.Settings.SetWebPassword("");
            listener.Start(15601);
            Assert.Equal(403, Http(15601, "GET", "/"));
            Assert.Equal(403, Http(15601, "POST", "/login", ""));
            Assert.Empty(listener.WebSessions);
        }

        [Fact]
        public void OnlyTheBrowserPasswordOpensASession()
        {
            listener.Start(15602);
            string type; byte[] page;
            Assert.Equal(200, Http(15602, "GET", "/", null, out type, out page));
            Assert.Contains("type='password'", Encoding.UTF8.GetString(page));
            Assert.Equal(403, Http(15602, "POST", "/login", "native"));
            Assert.Empty(listener.WebSessions);

            Login(15602);
            WebSession s = Assert.Single(listener.WebSessions);
            Assert.Equal("127.0.0.1", NetInfo.AddressOf(s.RemoteEndpoint));
            Assert.True(changes > 0);
            Assert.Equal(403, Http(15602, "GET", "/screen?t=wrong"));
        }

        [Fact]
        public void ScreenComesAsJpegAndCountsTowardBytesSent()
        {
            listener.Start(15603);
            string token = Login(15603);
            string type; byte[] jpeg;
            Assert.Equal(200, Http(15603, "GET", "/screen?t=" + token, null, out type, out jpeg));
            Assert.Equal("image/jpeg", type);
            // 0xFF 0xD8 is the JPEG start-of-image marker.
            Assert.Equal(0xFF, jpeg[0]); Assert.Equal(0xD8, jpeg[1]);
            // Strictly greater, so the session's count must cover more than this image body alone.
            Assert.True(listener.WebSessions[0].BytesSent > jpeg.Length);
        }

        [Fact]
        public void PointerFollowsThePageWhileInputIsAllowed()
        {
            listener.Start(15604);
            string token = Login(15604);
            // Index -1 gives the bounds that input coordinates are relative to, so "m 37 41" lands
            // 37 right and 41 down from their top-left.
            Rectangle vs = ScreenCapturer.BoundsForIndex(-1);
            Assert.Equal(204, Http(15604, "POST", "/input?t=" + token, "m 37 41"));
            Assert.Equal(new Point(vs.Left + 37, vs.Top + 41), ScreenCapturer.CursorScreenPos());
        }

        [Fact]
        public void InputIsRefusedWhileAllowInputIsOff()
        {
            listener.Start(15606);
            string token = Login(15606);
            // Turned off after login, so the refusal follows the setting at request time rather
            // than at session creation.
            services.Settings.AllowInput = false;
            Point? before = ScreenCapturer.CursorScreenPos();
            Assert.Equal(403, Http(15606, "POST", "/input?t=" + token, "m 50 60"));
            Assert.Equal(before, ScreenCapturer.CursorScreenPos());
        }

        [Fact]
        public void StopAndLeavingThePageEndTheSession()
        {
            listener.Start(15605);
            string token = Login(15605);
            int before = changes;
            // Stopping from the host side removes the session, fires SessionsChanged and makes its
            // token useless.
            listener.WebSessions[0].Stop();
            Assert.Empty(listener.WebSessions);
            Assert.True(changes > before);
            Assert.Equal(403, Http(15605, "GET", "/screen?t=" + token));

            token = Login(15605);
            Assert.Single(listener.WebSessions);
            // Leaving the page posts /bye, which ends the session with 204.
            Assert.Equal(204, Http(15605, "POST", "/bye?t=" + token));
            Assert.Empty(listener.WebSessions);
        }

        [Fact]
        public void FreeHostRefusesASecondBrowserWithTheNotice()
        {
            listener.Start(15607);
            Login(15607);
            string type; byte[] text;
            // A second browser with the right password is refused, and the body carries the
            // free-limit notice while the first session stays.
            Assert.Equal(403, Http(15607, "POST", "/login", "browser", out type, out text));
            Assert.Equal(HostListener.FreeLimitNotice, Encoding.UTF8.GetString(text));
            Assert.Single(listener.WebSessions);
        }
    }
}
