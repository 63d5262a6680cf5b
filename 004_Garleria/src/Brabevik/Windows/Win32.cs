using System;
using System.Runtime.InteropServices;

namespace Brabevik.Windows
{
    public static class Win32
    {
        public const int HWND_BROADCAST = 0xFFFF;
        public const uint WM_FONTCHANGE = 0x001D;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
