using System;
using System.IO;

namespace Brabevik.Info
{
    public static class AppInfo
    {
        /// <summary>
        /// The running program's folder, without a trailing separator.
        /// </summary>
        public static string AppDirectory
        {
            // BaseDirectory ends in a separator; trimming turns C:\App\ into C:\App.
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        /// <summary>
        /// The "logs" folder in AppDirectory, created when missing.
        /// </summary>
        public static string LogDirectory
        {
            // CreateDirectory also returns an existing folder, so each read makes sure the folder
            // is there.
            get { return Directory.CreateDirectory(Path.Combine(AppDirectory, "logs")).FullName; }
        }
    }
}
