/*
 * Relays clipboard and session notifications through events, holds assignable callbacks for
 * applying clipboard content, and carries one shared settings object.
 */
using System;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace ClearRemote
{
    internal sealed class HostServices
    {
        public event Action<string> ClipboardTextCopied;
        public event Action<byte[]> ClipboardImageCopied;
        public event Action<ClipboardFileOffer> ClipboardFilesCopied;
        public event Action SessionsChanged;
        public Action<string> ApplyClipboardText;
        public Action<byte[]> ApplyClipboardImage;
        public Action RequestUpdate;
        public AppSettings Settings = new AppSettings();
        /// <summary>
        /// Reading the event into a local first keeps the null check and the call on the same
        /// delegate if a subscriber detaches meanwhile.
        /// </summary>
        public void RaiseClipboardCopied(string text) { var handler = ClipboardTextCopied; if (handler != null) handler(text); }
        public void RaiseClipboardImageCopied(byte[] png) { var handler = ClipboardImageCopied; if (handler != null) handler(png); }
        public void RaiseClipboardFilesCopied(ClipboardFileOffer offer) { var handler = ClipboardFilesCopied; if (handler != null) handler(offer); }
        /// <summary>
        /// Subscriber exceptions are swallowed here, so the caller never sees them, but any
        /// subscribers after the one that threw are skipped.
        /// </summary>
        public void RaiseSessionsChanged() { var handler = SessionsChanged; if (handler != null) { try { handler(); } catch { } } }
    }
}
