/*
 * Runs the security service executable in one of four modes chosen by command-line flags. With
 * --install it first removes any existing registration, then registers the service under
 * LocalSystem, calls WMIStatus.Install and applies a service ACL, and --uninstall undoes those
 * steps. With --run it starts the same named-pipe servers as the service, but inside the console,
 * and blocks until Ctrl+C. With no recognised flag it hands control to the service control manager
 * through ServiceBase.Run.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using AviraLib;
using Engine.Win.ipc.Antivirus;
using Engine.Win.ipc.Applications;
using Engine.Win.ipc.Firewall;
using Engine.Win.ipc.JunkShredder;
using Engine.Win.ipc.SSApp;
using Engine.Win.ipc.StartupPrograms;
using Engine.Win.ipc.VPN;
using Engine.Win.wsc;
using Brabevik.IPC;
using Brabevik.Logging;
using Brabevik.Windows;
using ServiceController = System.ServiceProcess.ServiceController;
using SystemToolsWindows.Firewall;

namespace SecurityService
{
    static class Program
    {
        /// <summary>
        /// The service is both registered and looked up under this name in IsInstalled and
        /// SetServiceACL, so changing it leaves a service installed under the old name untouched by
        /// Uninstall.
        /// </summary>
        const string SERVICE_NAME = "SecurityService";
        
        static void Main(string[] args)
        {
            // args.Contains matches whole arguments in any position, and when several flags are
            // given they are tested in the order install, uninstall, run.
            if (args.Contains("--install"))
            {
                try
                {
                    // Removing first means a reinstall starts from a fresh registration, and
                    // errors here are swallowed so an absent or half-removed service does not
                    // block the install.
                    Uninstall();
                }
                catch (Exception)
                {
                    
                }

                try
                {
                    Install();
                }
                catch (Exception e)
                {
                    // An install failure is logged, echoed to the console and rethrown, so the
                    // exception leaves Main and the process ends with an error rather than
                    // appearing to succeed.
                    Log.Exception("SERVICE_INSTALL", e);
                    Console.WriteLine(e);
                    throw;
                }

                return;
            }

            if (args.Contains("--uninstall"))
            {
                Uninstall();
                return;
            }

            // this uses the singleton's via console allowing easy debug of those services separate to the main service
            if (args.Contains("--run"))
            {
                Console.WriteLine("Installing OnAccess Driver");
                AviraLib.DriverInstaller.InstallOADriver();
                Console.WriteLine("Staring wcf service");

                SingletonServiceHelper<SSAppService, ISSAppService>.StartServer("net.pipe://localhost/valriro/ssappservice");
                SingletonServiceHelper<AntivirusService, IAntivirusService>.StartServer("net.pipe://localhost/valriro/jdiantivirusservice");
                SingletonServiceHelper<ApplicationsService, IApplicationsService>.StartServer("net.pipe://localhost/valriro/jdiapplicationsservice");
                SingletonServiceHelper<JunkShredderService, IJunkShredderService>.StartServer("net.pipe://localhost/valriro/jdijunkshredderservice");
                SingletonServiceHelper<StartupProgramsService, IStartupProgramService>.StartServer("net.pipe://localhost/valriro/jdistartupprogramsservice");
                SingletonServiceHelper<FirewallService, IFirewallService>.StartServer("net.pipe://localhost/valriro/jdifirewall");
                SingletonServiceHelper<OpenVpnService, IOpenVpnService>.StartServer("net.pipe://localhost/valriro/vpnservice");

                Console.WriteLine("Press a key to exit");

                // Only the CancelKeyPress handler sets this event, so the pipe servers stay up
                // until Ctrl+C or Ctrl+Break is pressed in the console.
                ManualResetEvent wait = new ManualResetEvent(false);
                Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs eventArgs) {
                    wait.Set();
                };

                wait.WaitOne();

                return;
            }

            
            // With no flag the process is expected to be started by the service control manager,
            // and ServiceBase.Run blocks until the service stops.
            ServiceBase.Run(new SecurityService());
        }

        static void Install()
        {
            // Registration is skipped when a service with this name already exists, but the ACL
            // step below runs in both cases.
            if (!IsInstalled(SERVICE_NAME))
            {
                ServiceProcessInstaller process_installer = new ServiceProcessInstaller();
                process_installer.Account = ServiceAccount.LocalSystem;

                ServiceInstaller service_installer = new ServiceInstaller();
                // The absolute path of the current process image goes into /assemblypath, so the
                // registered service runs whichever copy of the executable performed the install.
                string path = Process.GetCurrentProcess().MainModule.FileName;
                path = Path.GetFullPath(path);
                InstallContext context = new InstallContext(Path.Combine(Brabevik.Info.AppInfo.LogDirectory, "service_install.log"), new[] { String.Format("/assemblypath={0}", path) });
                service_installer.Context = context;
                service_installer.ServiceName = SERVICE_NAME;
                service_installer.DisplayName = "PC Security Management Service";
                service_installer.Description = "Responsible for managing PC security";
                service_installer.StartType = ServiceStartMode.Automatic;
                // The service installer takes its account, LocalSystem here, from its parent
                // ServiceProcessInstaller.
                service_installer.Parent = process_installer;
                service_installer.Install(new System.Collections.Specialized.ListDictionary());
                WMIStatus.Install();
            }

            SetServiceACL(SERVICE_NAME);
        }

        static void Uninstall()
        {
            // Returning early means the scheduled task, driver and WMIStatus cleanup below only
            // run when the service is registered.
            if (!IsInstalled(SERVICE_NAME))
            {
                return;
            }

            // Remove the scheduled task
            try
            {
                FirewallInstallHelper.RemoveScheduledTask();
            }
            catch (Exception)
            {
            }

            // Remove the service
            try
            {
                ServiceInstaller service_installer = new ServiceInstaller();
                InstallContext context = new InstallContext(Path.Combine(Brabevik.Info.AppInfo.LogDirectory, "service_install.log"), null);
                service_installer.Context = context;
                service_installer.ServiceName = SERVICE_NAME;
                service_installer.Uninstall(null);
            }
            catch (Exception)
            {
                // Service may not exist
            }
            
            //Avira SA System driver unload
            try
            {
                // Errors from the driver removal are ignored so that WMIStatus.Uninstall below
                // still runs.
                DriverInstaller.UninstallOADriver();
            }
            catch
            {
            }

            WMIStatus.Uninstall();
        }

        static void SetServiceACL(String serviceName)
        {
            string subinacl = Path.Combine(Path.Combine(Brabevik.Info.AppInfo.AppDirectory, "bins"), "subinacl.exe");
            // Runs subinacl.exe from the bins folder under the app directory, passing the quoted
            // service name and a /GRANT argument for everyone; the result of Exec is not used.
            Brabevik.Shell.Exec(subinacl, "/SERVICE", String.Format("\"{0}\"", serviceName), "/GRANT=everyone=T");
        }

        static bool IsInstalled(String serviceName)
        {
            // String equality here is ordinal and case-sensitive across every service the
            // controller reports.
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName == serviceName);
        }
    }
}
