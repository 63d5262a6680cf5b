using System;
using Microsoft.Win32;

namespace Brabevik.Info
{
    public static class Platform
    {
        /// <summary>
        /// Windows 8 and every later release report Win8.
        /// </summary>
        public static OperatingSystem OSVersion
        {
            get
            {
                var os = Environment.OSVersion;
                if (os.Platform != PlatformID.Win32NT)
                    return OperatingSystem.Unknown;
                // Major 5 covers 5.1 and 5.2, and anything older also counts as XP.
                if (os.Version.Major <= 5)
                    return OperatingSystem.XP;
                if (os.Version.Major == 6 && os.Version.Minor == 0)
                    return OperatingSystem.Vista;
                if (os.Version.Major == 6 && os.Version.Minor == 1)
                    return OperatingSystem.Win7;
                // Every version from 6.2 onward, including major 10, lands here.
                return OperatingSystem.Win8;
            }
        }

        public static bool IsXPOrLower
        {
            // Only XP, since Unknown means not Windows.
            get { return OSVersion == OperatingSystem.XP; }
        }

        public static bool Is64BitOS
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        /// <summary>
        /// The version names under the NDP setup key; none where the key is missing.
        /// </summary>
        public static string[] DotNetFrameworksInstalled
        {
            get
            {
                using (var ndp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
                    return ndp == null ? new string[0] : ndp.GetSubKeyNames();
            }
        }
    }
}
