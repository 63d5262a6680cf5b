// Stand-in for the Avira engine: its on-access driver and its scanner (SAVAPI), which are a device
// and an engine this machine lacks. It keeps the driver's and the scanner's state in the process;
// the versions it reports are this assembly's own.
using System.Diagnostics;
using System.Reflection;

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]

namespace AviraLib
{
    public static class DriverInstaller
    {
        public static bool IsOADriverInstalled { get; private set; }

        public static void InstallOADriver()
        {
            IsOADriverInstalled = true;
        }

        public static void UninstallOADriver()
        {
            IsOADriverInstalled = false;
        }
    }

    public static class Scanner
    {
        private static bool _realtimePaused;

        public static string ApiVersion
        {
            get { return typeof(Scanner).Assembly.GetName().Version.ToString(); }
        }

        public static string DefinitionVersion
        {
            get { return FileVersionInfo.GetVersionInfo(typeof(Scanner).Assembly.Location).FileVersion; }
        }

        /// <summary>
        /// Real-time scanning runs through the on-access driver, so it is on only while the driver
        /// is installed and scanning is not paused.
        /// </summary>
        public static bool IsRealtimeScanning
        {
            get { return DriverInstaller.IsOADriverInstalled && !_realtimePaused; }
        }

        public static void PauseRealtime()
        {
            _realtimePaused = true;
        }
    }
}
