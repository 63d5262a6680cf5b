/*
 * Hosts the engine as a Windows service. On start it reports progress to the service control
 * manager, opens named-pipe servers for seven singletons, and then launches the tray application
 * in a user session. Stop and shutdown both go through StopEverything, which calls
 * PauseRealtimeScanner, closes the pipe servers and passes false to WMIStatus.UpdateState. Each
 * logon relaunches the tray app for that session. Unhandled exceptions are logged, sent to the
 * crash-reporting client with account and platform tags, and end the process with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;
using Engine.Win.ipc.Antivirus;
using Engine.Win.ipc.Applications;
using Engine.Win.ipc.Firewall;
using Engine.Win.ipc.JunkShredder;
using Engine.Win.ipc.SSApp;
using Engine.Win.ipc.StartupPrograms;
using Engine.Win.ipc.VPN;
using Mindscape.Raygun4Net;
using Mindscape.Raygun4Net.Messages;
using SharedDesktop.Brand;
using SSCore.User;
using SystemToolsWindows.Firewall;
using Brabevik.Async;
using Brabevik.IPC;
using Brabevik.Logging;
using Brabevik.Threading;
using Brabevik.Windows;

namespace SecurityService
{
    /// <summary>
    /// These values are the Win32 current-state codes that SetServiceStatus expects; this class
    /// only ever sets start pending, running, stop pending and stopped.
    /// </summary>
    public enum ServiceState
    {
        SERVICE_STOPPED = 0x00000001,
        SERVICE_START_PENDING = 0x00000002,
        SERVICE_STOP_PENDING = 0x00000003,
        SERVICE_RUNNING = 0x00000004,
        SERVICE_CONTINUE_PENDING = 0x00000005,
        SERVICE_PAUSE_PENDING = 0x00000006,
        SERVICE_PAUSED = 0x00000007,
    }

    /// <summary>
    /// Sequential layout keeps the fields in the order of the native SERVICE_STATUS structure, so
    /// it can be passed by reference to advapi32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatus
    {
        public int dwServiceType;
        public ServiceState dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    };

    public class SecurityService : ServiceBase
    {
        /// <summary>
        /// OnStart creates this value and the stop and shutdown paths change its state in place;
        /// only dwCurrentState and dwWaitHint are ever assigned.
        /// </summary>
        private ServiceStatus _status;
        private RaygunClient _raygunClient;
        private System.ComponentModel.IContainer components;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        public SecurityService()
        {
            InitializeComponent();

            // Both flags must be set before the service runs, or the service control manager will
            // not deliver session-change and shutdown notifications to OnSessionChange and
            // OnShutdown.
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;

            Log.BasicConfigure(Path.Combine(Brabevik.Info.AppInfo.LogDirectory, "service.log"), "{Asctime} : {Category,10} : {LevelName} : {Message} : {InterestingObjects}");
            LogC.FileName = "service";

            Log.Info("Service Started");

            _raygunClient = new RaygunClient("YOUR_RAYGUN_API_KEY");
            // The reported version is the engine version string with ".w" appended.
            _raygunClient.ApplicationVersion = Engine.Win.SSApp.VERSION_STRING + ".w";
        }

        protected override void OnStart(string[] args)
        {
            _status = new ServiceStatus();
            _status.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            // The wait hint of 100000 ms (100 seconds) tells the service control manager how long
            // to allow before the next status update while the pipe servers start.
            _status.dwWaitHint = 100000;
            SetServiceStatus(ServiceHandle, ref _status);

            // The handler is hooked before the servers start, so an unhandled exception raised
            // during or after startup reaches the crash handler.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            try
            {
                SingletonServiceHelper<SSAppService, ISSAppService>.StartServer("net.pipe://localhost/valriro/ssappservice");
                SingletonServiceHelper<AntivirusService, IAntivirusService>.StartServer("net.pipe://localhost/valriro/jdiantivirusservice");
                SingletonServiceHelper<ApplicationsService, IApplicationsService>.StartServer("net.pipe://localhost/valriro/jdiapplicationsservice");
                SingletonServiceHelper<JunkShredderService, IJunkShredderService>.StartServer("net.pipe://localhost/valriro/jdijunkshredderservice");
                SingletonServiceHelper<StartupProgramsService, IStartupProgramService>.StartServer("net.pipe://localhost/valriro/jdistartupprogramsservice");
                SingletonServiceHelper<FirewallService, IFirewallService>.StartServer("net.pipe://localhost/valriro/jdifirewall");
                SingletonServiceHelper<OpenVpnService, IOpenVpnService>.StartServer("net.pipe://localhost/valriro/vpnservice");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // A start failure is logged and rethrown, so RUNNING is never reported and
                // LaunchApp is not reached.
                throw;
            }

            _status.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(ServiceHandle, ref _status);

            // This covers a user already logged on when the service starts; later logons are
            // handled in OnSessionChange.
            LaunchApp();
        }

        /// <summary>
        /// Each group of context lookups has its own try, so a failing lookup does not stop the
        /// report. The handler then flushes the log and exits with code 1 instead of returning to
        /// the runtime.
        /// </summary>
        private void CurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Exception(e.ExceptionObject as Exception);
            Dictionary<string, object> tags = new Dictionary<string, object>();

            try
            {
                // IsAnonymous is true when the account has no email address, and the hardware ID
                // is used as the UUID.
                _raygunClient.UserInfo = new RaygunIdentifierMessage(Details.Instance.EmailAddress)
                {
                    IsAnonymous = Brabevik.StringEx.IsNullOrEmpty(Details.Instance.EmailAddress),
                    FullName = Details.Instance.Name,
                    UUID = Brabevik.Hardware.UniqueID.GenerateUniqueHardwareID(),
                };
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                tags["PlanName"] = Account.Instance.PlanName;
                tags["PlanExpiry"] = Account.Instance.PlanExpires;
                tags["OS"] = Environment.OSVersion.ToString();
                tags["Bitness"] = Brabevik.Info.Platform.Is64BitOS ? "64" : "32";
                tags["Locale"] = Thread.CurrentThread.CurrentCulture.IetfLanguageTag;
                tags["Brand"] = Config.Instance.BrandName;
                tags["Frameworks"] = String.Join(", ", Brabevik.Info.Platform.DotNetFrameworksInstalled);
                tags["CLR"] = Environment.Version.ToString();
                // These calls go to the live antivirus singleton. If either throws, the tags
                // already added are kept and the CRASH log entry below is skipped.
                tags["Savapi"] = SingletonServiceHelper<AntivirusService, IAntivirusService>.Instance.GetApiVersion();
                tags["SavapiVDF"] = SingletonServiceHelper<AntivirusService, IAntivirusService>.Instance.GetDefinitionVersion();

                Log.Exception("CRASH", e.ExceptionObject as Exception);
            }
            catch (Exception)
            {
                // ignored
            }

            // When ExceptionObject is not an Exception, the as cast yields null for both the log
            // and the report.
            _raygunClient.Send(e.ExceptionObject as Exception, null, tags);

            LogC.Flush();

            Environment.Exit(1);
        }

        protected override void OnStop()
        {
            // STOP_PENDING is reported before the teardown, which may be slow, and STOPPED is
            // reported once it returns.
            _status.dwCurrentState = ServiceState.SERVICE_STOP_PENDING;
            SetServiceStatus(ServiceHandle, ref _status);

            StopEverything();

            _status.dwCurrentState = ServiceState.SERVICE_STOPPED;
            SetServiceStatus(ServiceHandle, ref _status);
        }

        /// <summary>
        /// Shared by OnStop and OnShutdown. The scanner pause runs first in its own try, and its
        /// elapsed time is logged. All StopServer calls share one try, so an exception in one skips
        /// the later servers and the log flush. WMIStatus.UpdateState(false) still runs at the end
        /// either way.
        /// </summary>
        private void StopEverything()
        {
            Log.Info("Stopping everything");

            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                SingletonServiceHelper<AntivirusService, IAntivirusService>.Instance.PauseRealtimeScanner();
                Log.Info($"shutting down av service took {sw.Elapsed}");
            }
            catch (Exception)
            {
                // ignored
            }

            try
            {
                SingletonServiceHelper<SSAppService, ISSAppService>.StopServer();
                SingletonServiceHelper<AntivirusService, IAntivirusService>.StopServer();
                SingletonServiceHelper<ApplicationsService, IApplicationsService>.StopServer();
                SingletonServiceHelper<JunkShredderService, IJunkShredderService>.StopServer();
                SingletonServiceHelper<StartupProgramsService, IStartupProgramService>.StopServer();
                SingletonServiceHelper<FirewallService, IFirewallService>.StopServer();
                SingletonServiceHelper<OpenVpnService, IOpenVpnService>.StopServer();

                LogC.Flush();
            }
            catch (Exception)
            {
                // ignored
            }

            Engine.Win.wsc.WMIStatus.UpdateState(false);
        }

        protected override void OnShutdown()
        {
            Log.Info("Shutting down");

            StopEverything();

            // Shutdown skips STOP_PENDING and reports STOPPED straight after StopEverything,
            // before the base handler runs.
            _status.dwCurrentState = ServiceState.SERVICE_STOPPED;
            SetServiceStatus(ServiceHandle, ref _status);

            base.OnShutdown();

            Log.Info("Finished shutdown");
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Log.Info($"processing session change for {changeDescription.Reason} event");
            base.OnSessionChange(changeDescription);

            // Only a logon triggers a launch, aimed at the new session; every other reason is only
            // logged.
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    LaunchApp(changeDescription.SessionId);
                    break;
            }
        }

        /// <summary>
        /// Starts the tray app as the user of the given session, or of any session running explorer.
        /// </summary>
        private static void LaunchApp(int? sessionId = null)
        {
            Log.Info("Launching tray application, waiting for explorer.exe to be running");
            string brandName = Config.Instance.BrandName;
            // The tray executable is named after the brand, so a brand "X" gives "X.exe --hide
            // --startup". The flags stay inside the combined path and are later passed as one
            // command line.
            string app = $"{brandName}.exe --hide --startup";
            string appPath = Path.Combine(Brabevik.Info.AppInfo.AppDirectory, app);

            // put in another thread as some bottleneck in getrunningprocesses was causing delays
            // between the service start and the tray app launch. good to be quick!
            AsyncHelper.BeginExecute(delegate
            {
                int exceptions = 0;
                bool success = false;

                // Polls every 10 seconds until some process path, upper-cased, contains EXPLORER.
                // Only polls that throw are counted, and the loop stops after the 19th exception,
                // which is at least 190 seconds of failing polls.
                while (!success)
                {
                    try
                    {
                        Sleeper.Sleep(10000);
                        success = ProcessHelper.GetRunningProcesses().Any(p => p.ExecutablePath != null && p.ExecutablePath.ToUpperInvariant().Contains("EXPLORER"));
                    }
                    catch (Exception)
                    {
                        exceptions++;
                    }

                    if (exceptions > 18)
                    {
                        break;
                    }
                }

                Log.Info($"Now launching tray application. Explorer running = {success}, timeout = {exceptions > 18}");

                // RunAsUser is still called after the loop gives up, and it has its own wait for
                // explorer.
                RunAsUser(appPath, sessionId);
            });
        }

        /// <summary>
        /// Starts cmd in a user's session by borrowing an explorer token. It finds explorer in the
        /// requested session, or in any session when sessionId is null, retrying once a second for
        /// up to 60 tries. It then duplicates that process's token, builds an environment block
        /// from it, and launches the command with both.
        /// </summary>
        private static void RunAsUser(string cmd, int? sessionId)
        {
            Process runasproc = null;

            for (int i = 0; i < 60; i++)
            {
                runasproc = Process.GetProcessesByName("explorer").FirstOrDefault(p => sessionId == null || p.SessionId == sessionId);
                if (runasproc != null)
                    break;

                Log.Info("waiting for runas pid..");
                Thread.Sleep(1000);
            }

            if (runasproc == null)
            {
                Log.Info("runas proc was null, cannot run tray app");
                return;
            }

            Log.Info($"runas procid = {runasproc.Id}");

            IntPtr dupe = Security.DuplicateProcessToken((uint)runasproc.Id);
            IntPtr envblock = Processes.GetEnvironmentBlock(dupe);

            try
            {
                Log.Info($"running tray app {dupe} {envblock}");

                bool result = Processes.LaunchProcessAsUser(cmd, dupe, envblock, false);

                Log.Info($"tray app run result: {result}");
            }
            catch (Exception ex)
            {
                Log.Exception("run_app", ex);
            }
            finally
            {
                // The environment block and the duplicated token are released whatever the launch
                // does, including when it throws.
                Processes.DestroyEnvironmentBlock(envblock);
                Security.CloseHandle(dupe);
            }
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        /// <summary>
        /// The component container is disposed only on explicit disposal, and then ServiceBase
        /// releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing && components != null)
                components.Dispose();
            
            base.Dispose(disposing);
        }
    }
}
