/*
 * Installs and starts, or stops, a background Windows service. StartWindowsService runs the
 * service executable with --install when the service is missing or forceInstall is set, elevating
 * when the process is not an administrator. It then starts the service if needed and waits up to
 * ten seconds. StopWindowsService stops an installed service and logs any error instead of
 * throwing.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.Security.Principal;
using Brabevik.Logging;
using Brabevik.Info;

namespace Brabevik.VPN.Win
{
    public static class ServiceUtil
    {

        public static void StartWindowsService(bool forceInstall = false)
        {

            if (!IsInstalled() || forceInstall)
            {
                string exePath = Path.Combine(
                    AppInfo.AppDirectory,
                    "OVPN.Service.exe"
                );
                // Callers without administrator rights launch the installer elevated.
                bool runas = !new WindowsPrincipal(WindowsIdentity.GetCurrent())
                    .IsInRole(WindowsBuiltInRole.Administrator);

                var result = Brabevik.Shell.Exec(
                    String.Format("\"{0}\"", exePath),
                    null,
                    runas,
                    new string[] { "--install" }
                    );
                Log.Info("SERVICE_INSTALL", String.Format(
                    "service installer exited with code {0}",
                    result.ExitCode
                ));
            }

            using ServiceController sc = new ServiceController("OVPNService");
            // A running service needs nothing more. WaitForStatus throws a timeout exception if
            // ten seconds pass first.
            if (sc.Status != ServiceControllerStatus.Running)
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            }
        }

        public static void StopWindowsService()
        {
            try
            {
                if (!IsInstalled()) return;

                using ServiceController sc = new ServiceController("OVPNService");
                sc.Stop();
                // Waits with no time limit until the service reports Stopped.
                sc.WaitForStatus(ServiceControllerStatus.Stopped);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                // ignore
            }
        }

        /// <summary>
        /// Checks every installed service by name and disposes each controller as it goes.
        /// </summary>
        private static bool IsInstalled()
        {
            bool installed = false;
            foreach (ServiceController controller in ServiceController.GetServices())
            {
                installed |= controller.ServiceName == "OVPNService";
                controller.Dispose();
            }
            return installed;
        }
    }
}
