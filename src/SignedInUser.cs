/*
 * Runs file work under the signed-in console user's token when the process is SYSTEM, and runs it
 * directly otherwise. The generic AsOperator gets that session's token, impersonates it on the
 * calling thread, runs the work, then reverts and closes the handle. The void overload and both
 * stream openers go through it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ClearRemote
{
    /// <summary>
    /// Lets ClearRemote file I/O run with the signed-in user's own credentials
    /// when the process is SYSTEM.
    /// </summary>
    internal static class SignedInUser
    {
        /// <summary>
        /// When set, its result replaces the real SYSTEM check, so tests can force either path.
        /// </summary>
        internal static Func<bool> RunningAsSystemForTest;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private static bool RunningAsSystem()
        {
            Func<bool> forced = RunningAsSystemForTest;
            if (forced != null) return forced();
            // Any failure while reading the current identity counts as not SYSTEM, so the work
            // runs without impersonation.
            try
            {
                using (WindowsIdentity me = WindowsIdentity.GetCurrent())
                    return me.IsSystem;
            }
            catch { return false; }
        }

        /// <summary>Run work with the signed-in user's token in effect.</summary>
        public static T AsOperator<T>(Func<T> work, string what)
        {
            if (!RunningAsSystem()) return work();
            IntPtr token = IntPtr.Zero;
            bool impersonated = false;
            try
            {
                int session = SessionLauncher.ConsoleSessionId;
                // A negative session id or a failed token query both mean no user to act as, and
                // both throw an IOException naming the operation.
                if (session < 0 || !WTSQueryUserToken(session, out token))
                    throw new IOException("この操作にはサインインしている利用者が必要です（誰もサインインしていません）: " + what);
                if (!ImpersonateLoggedOnUser(token))
                    throw new IOException("サインインしている利用者になりすませませんでした: " + what);
                // Set only after impersonation succeeds, so finally reverts only what was actually
                // done.
                impersonated = true;
                return work();
            }
            finally
            {
                // Revert first, then close the token; cleanup errors are swallowed so they cannot
                // replace the work's result or exception.
                if (impersonated) { try { RevertToSelf(); } catch { } }
                if (token != IntPtr.Zero) { try { CloseHandle(token); } catch { } }
            }
        }

        public static void AsOperator(Action work, string what)
        {
            AsOperator<object>(() => { work(); return null; }, what);
        }

        public static FileStream OpenRead(string path, int bufferSize)
        {
            // The file is opened while impersonating, so Windows checks access against the user's
            // rights when it opens the file.
            return AsOperator(
                () => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize),
                path);
        }

        public static FileStream CreateWrite(string path, int bufferSize)
        {
            // FileMode.Create truncates an existing file, and FileShare.None blocks other opens
            // until the stream is disposed.
            return AsOperator(
                () => new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize),
                path);
        }
    }
}
