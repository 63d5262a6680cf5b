using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Brabevik.Windows
{
    public static class Security
    {
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        /// <summary>
        /// The process's token, duplicated as a primary token that CreateProcessAsUser takes.
        /// </summary>
        public static IntPtr DuplicateProcessToken(uint processId)
        {
            IntPtr process = OpenProcess(PROCESS_QUERY_INFORMATION, false, processId);
            if (process == IntPtr.Zero)
                throw new Win32Exception();
            try
            {
                IntPtr token;
                if (!OpenProcessToken(process, TOKEN_ALL_ACCESS, out token))
                    throw new Win32Exception();
                try
                {
                    IntPtr duplicate;
                    if (!DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out duplicate))
                        throw new Win32Exception();
                    return duplicate;
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            finally
            {
                CloseHandle(process);
            }
        }
    }
}
