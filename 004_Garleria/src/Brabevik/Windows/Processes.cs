using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Brabevik.Windows
{
    public static class Processes
    {
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint INFINITE = 0xFFFFFFFF;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        public static IntPtr GetEnvironmentBlock(IntPtr token)
        {
            IntPtr environment;
            if (!CreateEnvironmentBlock(out environment, token, false))
                throw new Win32Exception();
            return environment;
        }

        /// <summary>
        /// Starts the command line as the token's user on that user's desktop; wait blocks until it
        /// exits. Returns whether it started.
        /// </summary>
        public static bool LaunchProcessAsUser(string commandLine, IntPtr token, IntPtr environment, bool wait)
        {
            var startupInfo = new STARTUPINFO { lpDesktop = @"winsta0\default" };
            startupInfo.cb = Marshal.SizeOf(startupInfo);
            PROCESS_INFORMATION info;

            if (!CreateProcessAsUser(token, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT, environment, null, ref startupInfo, out info))
                return false;

            if (wait)
                WaitForSingleObject(info.hProcess, INFINITE);
            Security.CloseHandle(info.hThread);
            Security.CloseHandle(info.hProcess);
            return true;
        }
    }
}
