using System.Collections.Generic;
using System.IO;
using Brabevik.Info;

namespace Brabevik.Logging
{
    /// <summary>
    /// The buffered writer behind Log. Lines stay in memory until Flush appends them to the log
    /// file, so lines still buffered when the process ends are lost.
    /// </summary>
    public static class LogC
    {
        private static readonly object _lock = new object();
        private static readonly List<string> _buffer = new List<string>();

        /// <summary>
        /// Set by Log.BasicConfigure or through FileName; whichever runs last wins.
        /// </summary>
        internal static string FilePath { get; set; }

        /// <summary>
        /// The log file's name without extension, in AppInfo.LogDirectory.
        /// </summary>
        public static string FileName
        {
            get { return FilePath == null ? null : Path.GetFileNameWithoutExtension(FilePath); }
            // "fontfix" becomes LogDirectory\fontfix.log, and setting it creates the logs folder
            // when it is missing.
            set { FilePath = Path.Combine(AppInfo.LogDirectory, value + ".log"); }
        }

        internal static void Write(string line)
        {
            lock (_lock)
                _buffer.Add(line);
        }

        /// <summary>
        /// Without a file the buffered lines are dropped.
        /// </summary>
        public static void Flush()
        {
            lock (_lock)
            {
                if (FilePath != null && _buffer.Count > 0)
                    File.AppendAllLines(FilePath, _buffer);
                // Cleared even when no path is set, so lines written before a path is set never
                // reach a file.
                _buffer.Clear();
            }
        }
    }
}
