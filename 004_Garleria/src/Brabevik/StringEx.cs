using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Brabevik
{
    public static class StringEx
    {
        public static bool IsNullOrEmpty(string s)
        {
            return String.IsNullOrEmpty(s);
        }

        public static bool IsNullOrWhitespace(this string s)
        {
            return String.IsNullOrWhiteSpace(s);
        }

        public static string ToUnsecureString(this SecureString secure)
        {
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
