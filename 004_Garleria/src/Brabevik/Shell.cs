using System;
using System.Diagnostics;

namespace Brabevik
{
    public static class Shell
    {
        public static Process Exec(string file, params string[] args)
        {
            return Exec(file, null, false, args);
        }

        /// <summary>
        /// Runs the program and waits for it to exit. runas starts it elevated through the shell's
        /// "runas" verb.
        /// </summary>
        public static Process Exec(string file, string workingDirectory, bool runas, string[] args)
        {
            var info = new ProcessStartInfo(file, String.Join(" ", args))
            {
                UseShellExecute = runas,
                WorkingDirectory = workingDirectory ?? ""
            };
            if (runas)
                info.Verb = "runas";

            var process = Process.Start(info);
            process.WaitForExit();
            return process;
        }
    }
}
