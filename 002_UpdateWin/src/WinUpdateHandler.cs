using System.Diagnostics;
using System.IO;
using System.Linq;
using Brabevik.Info;
using Brabevik.Logging;

namespace Update.Win
{
    public class WinUpdateHandler
    {
        /// <summary>
        /// Starts the newest installer that the application left in the "update" folder and
        /// returns without waiting, so the installer can replace the files once this process ends.
        /// </summary>
        public void StartApplicationUpdate()
        {
            var folder = new DirectoryInfo(Path.Combine(AppInfo.AppDirectory, "update"));
            // The newest file by write time is taken, whatever its extension; a missing or empty
            // folder counts as no update.
            var installer = folder.Exists ? folder.GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault() : null;
            if (installer == null)
            {
                Log.Info("UPDATE", "No update waiting in {0}", folder.FullName);
                return;
            }

            // No wait follows, so this process can exit while the installer runs.
            Process.Start(installer.FullName);
            Log.Info("UPDATE", "Started installer {0}", installer.FullName);
        }
    }
}
