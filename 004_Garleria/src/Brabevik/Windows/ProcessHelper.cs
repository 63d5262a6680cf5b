using System.Collections.Generic;
using System.Management;

namespace Brabevik.Windows
{
    public static class ProcessHelper
    {
        public class RunningProcess
        {
            public string ExecutablePath { get; set; }
        }

        /// <summary>
        /// The running processes, read from WMI's Win32_Process.
        /// </summary>
        public static List<RunningProcess> GetRunningProcesses()
        {
            var processes = new List<RunningProcess>();
            using (var searcher = new ManagementObjectSearcher("SELECT ExecutablePath FROM Win32_Process"))
            using (var results = searcher.Get())
            {
                foreach (ManagementBaseObject process in results)
                    processes.Add(new RunningProcess { ExecutablePath = process["ExecutablePath"] as string });
            }
            return processes;
        }
    }
}
