using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ClearRemote
{
    // サービス（SYSTEM）から、画面の前でサインインしている人のログオンでプログラムを立てる。
    internal static class SessionLauncher
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);
        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string application, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint CreateNoWindow = 0x08000000;

        /// <summary>画面の前のセッション。誰もいなければ -1。</summary>
        public static int ConsoleSessionId
        {
            get
            {
                try
                {
                    uint id = WTSGetActiveConsoleSessionId();
                    return id == 0xFFFFFFFF ? -1 : (int)id;
                }
                catch { return -1; }
            }
        }

        /// <summary>サインインしている人として exePath を立てる。誰もいない・立てられないときは false。</summary>
        public static bool StartAsSignedInUser(string exePath, string arguments)
        {
            IntPtr token = IntPtr.Zero, environment = IntPtr.Zero;
            try
            {
                int session = ConsoleSessionId;
                if (session < 0 || !WTSQueryUserToken(session, out token)) { return false; }   // 誰もサインインしていない
                if (!CreateEnvironmentBlock(out environment, token, false)) { environment = IntPtr.Zero; }
                var si = new StartupInfo();
                si.cb = Marshal.SizeOf(typeof(StartupInfo));
                si.lpDesktop = @"winsta0\default";
                ProcessInformation pi;
                string commandLine = "\"" + exePath + "\" " + arguments;
                if (!CreateProcessAsUser(token, exePath, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment | CreateNoWindow, environment, Path.GetDirectoryName(exePath), ref si, out pi))
                {
                    Log.Write("サインインしている人として起動できませんでした（エラー " + Marshal.GetLastWin32Error() + "）: " + arguments);
                    return false;
                }
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("サインインしている人として起動できませんでした: " + ex.Message);
                return false;
            }
            finally
            {
                if (environment != IntPtr.Zero) { try { DestroyEnvironmentBlock(environment); } catch { } }
                if (token != IntPtr.Zero) { try { CloseHandle(token); } catch { } }
            }
        }
    }
}
