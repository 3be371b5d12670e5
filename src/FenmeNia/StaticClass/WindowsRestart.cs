/*
 * Shuts down or restarts Windows through ExitWindowsEx, after enabling the shutdown privilege that
 * it needs on the process token.
 */
using System;
using System.Runtime.InteropServices;

namespace StaticClass
{
    public static class WindowsRestart
    {
        const int SE_PRIVILEGE_ENABLED = 0x00000002;
        const int TOKEN_QUERY = 0x00000008;
        const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        /// <summary>
        /// Pack = 1 lays Count, Luid and Attr out as 4 + 8 + 4 bytes with no padding. Without it,
        /// the 8-byte Luid would be aligned to offset 8. With it, Luid sits right after Count,
        /// matching a Windows TOKEN_PRIVILEGES that holds one LUID_AND_ATTRIBUTES.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("kernel32.dll", ExactSpelling = true)]
        static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, ref long lpLuid);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref TokPriv1Luid NewState, int BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        static extern bool ExitWindowsEx(int uFlags, int dwReason);

        /// <summary>
        /// flag: 0 log off, 1 shut down, 2 reboot (EWX_REBOOT), 8 power off; 4 forces it.
        /// </summary>
        public static bool DoExitWin(int flag)
        {
            IntPtr token = IntPtr.Zero;
            // Count = 1 says the structure carries one privilege, and Attr = SE_PRIVILEGE_ENABLED
            // asks AdjustTokenPrivileges to turn it on.
            TokPriv1Luid tp = new TokPriv1Luid { Count = 1, Attr = SE_PRIVILEGE_ENABLED };

            // The && chain stops at the first call that returns false, so later steps never run on
            // a token that could not be opened or on an unknown privilege name.
            // LookupPrivilegeValue writes the LUID straight into tp.Luid.
            bool ok = OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref token)
                && LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid)
                && AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);

            // ExitWindowsEx is attempted only after the privilege steps succeed. A reason code of
            // 0 is passed, and a true result means Windows accepted the request.
            return ok && ExitWindowsEx(flag, 0);
        }
    }
}
