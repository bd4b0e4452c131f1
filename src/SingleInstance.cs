using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ClearRemote
{
    // 画面付きの起動はセッションに 1 つだけ。2 つ目は 1 つ目に「窓を前に出して」と合図して終わる
    internal static class SingleInstance
    {
        private const string MutexName = @"Local\ClearRemote.UI";
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        private const uint MSGFLT_ADD = 1;

        /// <summary>MainForm.WndProc が待つ合図。登録できないときは -1（どのメッセージとも一致しない）。</summary>
        public static readonly int ShowWindowMessage;
        private static Mutex mutex;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
        private static extern uint RegisterWindowMessage(string name);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ChangeWindowMessageFilter(uint msg, uint flag);

        static SingleInstance()
        {
            try { ShowWindowMessage = (int)RegisterWindowMessage("ClearRemote.ShowWindow"); }
            catch (Exception) { ShowWindowMessage = -1; }
            if (ShowWindowMessage == 0) ShowWindowMessage = -1;
        }

        /// <summary>最初の 1 つなら true。</summary>
        public static bool TryClaim()
        {
            bool created;
            Mutex m;
            try { m = new Mutex(true, MutexName, out created); }
            catch (UnauthorizedAccessException) { return false; }   // 管理者で動いている 1 つ目がいる
            if (!created) { m.Dispose(); return false; }
            mutex = m;
            // 管理者で動くときも一般の 2 つ目からの合図を受け取れるように
            try { ChangeWindowMessageFilter((uint)ShowWindowMessage, MSGFLT_ADD); } catch (Exception) { }
            return true;
        }

        public static void SignalFirst()
        {
            if (ShowWindowMessage == -1) return;
            try { PostMessage(HWND_BROADCAST, (uint)ShowWindowMessage, IntPtr.Zero, IntPtr.Zero); }
            catch (Exception ex) { Log.Write("起動中の画面に合図できませんでした: " + ex.Message); }
        }

        public static void Release()
        {
            if (mutex == null) return;
            try { mutex.ReleaseMutex(); } catch (Exception) { }
            mutex.Dispose();
            mutex = null;
        }
    }
}
