/*
 * Repairs a broken WPF font setup on Windows and relaunches the app around that repair. Repair
 * runs three steps in a fixed order. First it checks the machine font registry entries against the
 * files in the Fonts folder. Then it deletes the cache file of each font cache service, stopping
 * and restarting that service around the delete, and finally it broadcasts a font-change message.
 * FontsBroken and IsFontTypeIntializerException detect the failure, and the TryRepairSystemFonts
 * and RepairSystemFonts overloads release the caller's mutex, start a new process and end the
 * current one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

using System.Threading;


using Microsoft.Win32;
using System.Windows;
using System.Text.RegularExpressions;

using Brabevik.Info;
using Brabevik.Logging;

namespace Brabevik.Windows
{
    // Issue: DirectWrite Font failure
    // Apps Impacted: All apps that use a WPF based UI.
    // Resolution: Windows Presentation Foundation fails to load font files. The problem also 
    //             results in intermediate files not being deleted, due to which problem persists.
    //             Running Brabevik.WPF.FontFix.exe will:
    // ReAdd the font registry keys that are broken.
    // delete cache
    // notify applications
    public class RepairFonts
    {
        public delegate void UpdateStatus(string text);
        private const string REG_KEY_FONTS = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";
        private const string FONTFIX_FILENAME = "Brabevik.WPF.FontFix.exe";
        /// <summary>
        /// Built by plain string joining, so the helper exe is expected next to the app in
        /// AppInfo.AppDirectory; only the two-argument TryRepairSystemFonts uses it.
        /// </summary>
        private static readonly string FONTFIX_FILEPATH = String.Format(@"{0}\{1}", AppInfo.AppDirectory, FONTFIX_FILENAME);

        /// <summary>
        /// Optional; every report is null-checked first, so leaving it unset makes the repair
        /// silent.
        /// </summary>
        public UpdateStatus OnUpdateStatus;

        /// <summary>
        /// The order matters: the registry is cleaned before the caches are deleted and listeners
        /// are notified, so both see the cleaned entries. An exception from any step skips the
        /// later steps and reaches the caller.
        /// </summary>
        public void Repair()
        {
            RepairFontRegistry();
            DeleteFontCaches();
            SystemFontsChanged();
        }

        /// <summary>
        /// Walks every value under the HKLM Fonts key, opened writable, and keeps, drops or re-adds
        /// each entry. An entry is re-added under a name stripped of invalid characters only when
        /// that stripped file exists and has a usable time stamp. GetValueNames returns an array,
        /// so deleting values during the loop does not disturb it. Any exception is logged and
        /// rethrown, ending the walk.
        /// </summary>
        private void RepairFontRegistry()
        {
            if (OnUpdateStatus != null)
                OnUpdateStatus("Checking registry");
            try
            {
                using (var regKeyFonts = Registry.LocalMachine.OpenSubKey(REG_KEY_FONTS, true))
                {
                    foreach (string fontName in regKeyFonts.GetValueNames())
                    {
                        var fontFileName = regKeyFonts.GetValue(fontName).ToString();
                        string fontPath = null;
                        // Path separators and the drive colon are invalid file name characters, so
                        // a value holding a full path is left to the file check below.
                        bool isFullPath = fontFileName.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(fontFileName);
                        // Only values that are not full paths and hold a character invalid in a
                        // file name come here, e.g. "ar?ial.ttf". The entry is deleted first and
                        // re-added as "arial.ttf" only if that file exists in the Fonts folder and
                        // UpdateFontTimeStamp succeeds; otherwise it stays deleted.
                        if (!isFullPath && fontFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        {
                            if (OnUpdateStatus != null)
                                OnUpdateStatus(String.Format("Entry contains illegal characters {0}", fontName));
                            regKeyFonts.DeleteValue(fontName);

                            string sanitizedFontFileName = RemoveInvalidCharacters(fontFileName);
                            if (sanitizedFontFileName != fontFileName) // It was removed
                            {
                                fontPath = Path.Combine(FontDirectory, sanitizedFontFileName);
                                if (File.Exists(fontPath))
                                {
                                    if (UpdateFontTimeStamp(fontPath))
                                    {
                                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", fontName, sanitizedFontFileName, RegistryValueKind.String);
                                        if (OnUpdateStatus != null)
                                            OnUpdateStatus(String.Format("Font entry repaired {0}", fontName));
                                    }
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // Path.Combine returns a rooted second part unchanged, so a full
                                // path value is checked as is, while "arial.ttf" becomes "<Fonts
                                // folder>\arial.ttf". A failure here logs the raw value before
                                // rethrowing so the bad entry can be found.
                                fontPath = Path.Combine(FontDirectory, fontFileName);
                            }
                            catch
                            {
                                Log.Info(fontFileName);
                                throw;
                            }
                            if (File.Exists(fontPath)) // File Check
                            {
                                // An existing file keeps its entry unless its last write time is
                                // invalid and cannot be reset.
                                if (!UpdateFontTimeStamp(fontPath))
                                {
                                    regKeyFonts.DeleteValue(fontName); // Registry Repair
                                }
                            }
                            else
                            {
                                // A missing file loses its entry; the stripped-name retry below
                                // runs only when stripping actually removed characters.
                                if (OnUpdateStatus != null)
                                    OnUpdateStatus(String.Format("Font not found {0}", fontName));
                                regKeyFonts.DeleteValue(fontName); // Repair registry

                                string sanitizedFontFileName = RemoveInvalidCharacters(fontFileName);
                                if (sanitizedFontFileName != fontFileName) // It was removed
                                {
                                    fontPath = Path.Combine(FontDirectory, sanitizedFontFileName);
                                    if (File.Exists(fontPath))
                                    {
                                        if (UpdateFontTimeStamp(fontPath))
                                        {
                                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", fontName, sanitizedFontFileName, RegistryValueKind.String);
                                            if (OnUpdateStatus != null)
                                                OnUpdateStatus(String.Format("Font entry repaired {0}", fontName));
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true when the file's last write time reads back, or when reading it threw
        /// ArgumentOutOfRangeException and the time was then reset to the current local time. Any
        /// other failure is reported and gives false, which makes the caller remove the entry or
        /// not restore it. The time stamp changes only in that invalid case.
        /// </summary>
        private bool UpdateFontTimeStamp(string filename)
        {
            try
            {
                File.GetLastWriteTimeUtc(filename);
                return true;
            }
            catch (ArgumentOutOfRangeException ex) //Invalid last write time
            {
                if (OnUpdateStatus != null)
                    OnUpdateStatus("Invalid Last write time " + ex.Message);

                try
                {
                    File.SetLastWriteTime(filename, DateTime.Now);
                    return true;
                }
                catch (Exception exx)
                {
                    if (OnUpdateStatus != null)
                        OnUpdateStatus("Set font last write time failed " + exx.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (OnUpdateStatus != null)
                    OnUpdateStatus("UpdateFontTimeStamps error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes "&lt;serviceName&gt;.dat" from the LocalService profile. If the service is
        /// running, it is stopped first so the file is free, and it is restarted afterwards only
        /// when this call stopped it. For a service that does not exist, the
        /// InvalidOperationException is ignored and the delete still runs. Errors from the delete
        /// propagate once the finally block has run.
        /// </summary>
        private void DeleteFontCache(string serviceName)
        {
            if (serviceName.IsNullOrWhitespace()) // Check validity of input
            {
                Log.Info("Invalid service name");
                return;
            }

            if (OnUpdateStatus != null)
                OnUpdateStatus("Deleting font cache: " + serviceName);

            // Set only after this call has stopped the service, or asked it to stop and timed out,
            // so a service that was already stopped is never started here.
            bool stopFinished = false;

            TimeSpan fontCacheTimeout = TimeSpan.FromMilliseconds(5000);
            using var fontCache = new ServiceController(serviceName);

            try
            {
                if (fontCache.Status == ServiceControllerStatus.Running)  // Check Service
                {
                    fontCache.Stop();

                    // A stop that takes longer than 5 s throws
                    // System.ServiceProcess.TimeoutException, taken below.
                    fontCache.WaitForStatus(ServiceControllerStatus.Stopped, fontCacheTimeout);

                    stopFinished = true;
                }
            }
            catch (InvalidOperationException) //catch that service not found
            {
            }
            catch (System.ServiceProcess.TimeoutException) // still stopping: restarted below if it has stopped by then
            {
                stopFinished = true;
            }

            try
            {
                string fontCachePath;
                if (Platform.IsXPOrLower) //Find folder location
                {
                    string pathToHostDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));

                    fontCachePath = string.Format("{0}\\\\Documents and Settings\\LocalService\\Local Settings\\Application Data\\{1}.dat", pathToHostDrive, serviceName);
                }
                else
                {
                    fontCachePath = string.Format("{0}\\ServiceProfiles\\LocalService\\AppData\\Local\\{1}.dat", WindowsDirectory, serviceName);
                }

                if (File.Exists(fontCachePath))
                {
                    File.Delete(fontCachePath);
                }
            }
            finally
            //revert service state
            {
                if (stopFinished)
                {
                    // Refresh reloads the status because the stop may have completed after the
                    // timeout; a service still stopping is left as it is.
                    fontCache.Refresh();
                    if (fontCache.Status == ServiceControllerStatus.Stopped)
                    {
                        fontCache.Start();
                        // A start taking longer than 5 s throws from inside the finally block, and
                        // that exception replaces any exception from the delete.
                        fontCache.WaitForStatus(ServiceControllerStatus.Running, fontCacheTimeout);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the two cache services in turn; an exception from the first skips the second.
        /// </summary>
        private void DeleteFontCaches()
        {
            DeleteFontCache("FontCache3.0.0.0");
            DeleteFontCache("FontCache4.0.0.0");
        }

        private void SystemFontsChanged()
        {
            if (OnUpdateStatus != null)
                OnUpdateStatus("Notify other applications");

            // PostMessage only queues the message for every top-level window and returns without
            // waiting for them.
            Win32.PostMessage(new IntPtr(Win32.HWND_BROADCAST), Win32.WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Recomputed on each read as the Fonts folder beside the system folder, e.g.
        /// C:\Windows\System32 gives C:\Windows\Fonts. It throws if that folder is absent, which
        /// FontsBroken reports as broken fonts.
        /// </summary>
        private static string FontDirectory
        {
            get
            {
                string fontDirectoryPath = Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)).FullName, "Fonts");
                if (!Directory.Exists(fontDirectoryPath))
                {
                    throw new Exception("Font directory not found");
                }
                return fontDirectoryPath;
            }
        }

        private static string WindowsDirectory
        {
            get
            {
                return Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)).FullName;
            }
        }


        /// <summary>
        /// Walks e and then its inner exceptions, outermost first. It returns true at the first
        /// TypeInitializationException whose message names System.Windows.Media.FontFamily, and
        /// false when the chain ends without one.
        /// </summary>
        public static bool IsFontTypeIntializerException(Exception e)
        {
            do
            {
                if (e is TypeInitializationException && e.Message.Contains("System.Windows.Media.FontFamily"))
                {
                    return true;
                }
                e = e.InnerException;
            } while (e != null);

            return false;
        }

        /// <summary>
        /// Probes WPF font loading by enumerating the families in the Fonts folder; any exception,
        /// including a missing folder, counts as broken.
        /// </summary>
        public static bool FontsBroken
        {
            get
            {
                try
                {
                    System.Windows.Media.Fonts.GetFontFamilies(FontDirectory);
                    return false;
                }
                catch
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Puts the exe path in quotes so a path with spaces stays one argument, e.g. "C:\My
        /// App\a.exe" and "-x" give "\"C:\My App\a.exe\" -x". The process then exits with code 0
        /// without waiting for the helper.
        /// </summary>
        public static void TryRepairSystemFonts(string exePath, string processArgs)
        {
            System.Diagnostics.Process.Start(FONTFIX_FILEPATH, String.Format("\"{0}\" {1}", exePath, processArgs));
            System.Environment.Exit(0);
        }

        /// <summary>
        /// The calling thread must own appRunningMutex, since ReleaseMutex throws otherwise. As
        /// admin it repairs in this process. Otherwise it releases the mutex, relaunches itself
        /// elevated through the "runas" verb with --FontFix, and exits with code 0. If --FontFix is
        /// already present and the process is still not admin, it exits without relaunching again.
        /// Any exception, such as a refused elevation prompt, is logged, and the method returns to
        /// its caller instead of exiting.
        /// </summary>
        public static void TryRepairSystemFonts(Mutex appRunningMutex)
        {
            try
            {
                if (User.IsAdministrator())
                {
                    RepairSystemFonts(appRunningMutex);
                }
                else if (!Environment.GetCommandLineArgs().Contains("--FontFix")) // Prevents infinite loop !
                {
                    appRunningMutex.ReleaseMutex(); // Free up the mutex for the new instance

                    // Not running as admin - Try to repair by running new instance as admin
                    Log.Info(String.Format("Restarting application as admin to repair the fonts: {0}", Process.GetCurrentProcess().MainModule.FileName));
                    Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "--FontFix") { Verb = "runas" });
                }

                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Log.Exception("REPAIR FONTS", ex);
            }
        }

        /// <summary>
        /// After a successful repair, the mutex is released before a new copy of this exe starts
        /// with --FontsFixed, so the new instance can take it, and then this process exits with 0.
        /// Without admin rights it only shows a message and exits. An exception from the repair is
        /// logged, and the method returns without exiting or releasing the mutex.
        /// </summary>
        public static void RepairSystemFonts(Mutex appRunningMutex)
        {
            try
            {
                if (User.IsAdministrator())
                {
                    Log.Info("REPAIR FONTS", "Running as admin");
                    var repairFonts = new RepairFonts();
                    repairFonts.OnUpdateStatus += (string s) => Log.Info("REPAIR FONTS", s);
                    repairFonts.Repair();

                    Log.Info("REPAIR FONTS", String.Format("Fonts repaired, restarting application: {0}", Process.GetCurrentProcess().MainModule.FileName));
                    appRunningMutex.ReleaseMutex(); // Free mutex for the new instance
                    Process.Start(Process.GetCurrentProcess().MainModule.FileName, "--FontsFixed");
                    
                }
                else
                {
                    Log.Info("REPAIR FONTS", "Failed repair, not an administrator");
                    System.Windows.MessageBox.Show(GetText.L._("Please run this program from the Administrator account"));
                }

                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Log.Exception("REPAIR FONTS", ex);
            }
        }

        /// <summary>
        /// Removes every character from Path.GetInvalidFileNameChars, each escaped inside one regex
        /// character class, e.g. "ar?ial.ttf" gives "arial.ttf". A name with none of them comes
        /// back equal, which the callers use to tell whether anything was removed.
        /// </summary>
        public static String RemoveInvalidCharacters(String filename)
        {
            string invalidchars = new String(Path.GetInvalidFileNameChars());
            string repattern = String.Format("[{0}]", Regex.Escape(invalidchars));
            Regex reinvalidchars = new Regex(repattern);
            return reinvalidchars.Replace(filename, "");
        }
    }
}
