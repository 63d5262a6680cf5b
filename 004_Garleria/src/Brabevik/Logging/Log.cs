using System;
using System.IO;
using System.Linq;

namespace Brabevik.Logging
{
    public static class Log
    {
        /// <summary>
        /// Default order is time, category right-aligned in 10, level, message, objects.
        /// </summary>
        private static string _format = "{0} : {1,10} : {2} : {3} : {4}";
        private static string _dateFormat = "yyyy-MM-dd HH:mm:ss,fff";
        private static LoggingLevel _level = LoggingLevel.DEBUG;
        private static TextWriter _echo;

        public static void BasicConfigure(string filename, string format)
        {
            BasicConfigure(filename, format, null, LoggingLevel.DEBUG, null);
        }

        /// <summary>
        /// The format names its fields as {Asctime}, {Category}, {LevelName}, {Message} and
        /// {InterestingObjects}, each with string.Format's alignment and format parts. A null
        /// dateFormat keeps the default; echo, when set, gets every written line as well.
        /// </summary>
        public static void BasicConfigure(string filename, string format, string dateFormat, LoggingLevel level, TextWriter echo)
        {
            LogC.FilePath = filename;
            // Each name becomes its index, e.g. {Category,10} becomes {1,10}. Only the opening
            // brace and name are matched, so alignment and format parts stay.
            _format = format
                .Replace("{Asctime", "{0")
                .Replace("{Category", "{1")
                .Replace("{LevelName", "{2")
                .Replace("{Message", "{3")
                .Replace("{InterestingObjects", "{4");
            // With a null dateFormat, the format from an earlier call stays.
            if (dateFormat != null)
                _dateFormat = dateFormat;
            _level = level;
            _echo = echo;
        }

        public static void Info(string message)
        {
            Write(LoggingLevel.INFO, "", message, null);
        }

        public static void Info(string category, string format, params object[] args)
        {
            // Without args the format is used as is, so braces in a plain message do not throw.
            Write(LoggingLevel.INFO, category, args.Length == 0 ? format : String.Format(format, args), null);
        }

        public static void Error(string category, string message)
        {
            Write(LoggingLevel.ERROR, category, message, null);
        }

        public static void Exception(Exception e)
        {
            Exception(LoggingLevel.ERROR, "", e);
        }

        public static void Exception(string category, Exception e)
        {
            Exception(LoggingLevel.ERROR, category, e);
        }

        public static void Exception(string category, Exception e, string message)
        {
            // The message comes first, then the exception's full text.
            Write(LoggingLevel.ERROR, category, message + " " + e, null);
        }

        public static void Exception(LoggingLevel level, string category, Exception e)
        {
            Write(level, category, Convert.ToString(e), null);
        }

        /// <summary>
        /// The object's public properties are written as {InterestingObjects}.
        /// </summary>
        public static void Objects(LoggingLevel level, string category, object obj, string message)
        {
            Write(level, category, message, obj);
        }

        private static void Write(LoggingLevel level, string category, string message, object obj)
        {
            // Levels compare by enum value; anything below the configured level is dropped.
            if (level < _level)
                return;

            // Indexers are skipped because GetValue without index arguments throws on them.
            string objects = obj == null ? "" : String.Join(", ", obj.GetType().GetProperties()
                .Where(p => p.GetIndexParameters().Length == 0)
                .Select(p => p.Name + "=" + p.GetValue(obj, null)));
            // The time is local, not UTC.
            string line = String.Format(_format, DateTime.Now.ToString(_dateFormat), category, level, message, objects);

            // Only buffered here; nothing reaches the file before LogC.Flush.
            LogC.Write(line);
            if (_echo != null)
                _echo.WriteLine(line);
        }
    }
}
