/*
 * Carries out the OpenVPN work for the shared helper base class by calling a local service over a
 * named pipe. Before each run it makes sure the Windows service is installed and running, then
 * calls RunOpenVPN or RunOpenVPNWithConfigFile. The callback receives the exit code, or -1
 * together with the exception. Stopping asks the service to stop OpenVPN without starting the
 * service first. Fatal management messages about missing TAP adapters become a driver-installation
 * request, and the rest are reported as fatal errors.
 */
using System;

using Brabevik.Async;
using Brabevik.IPC;
using Brabevik.Logging;
using Brabevik.OpenVPN;

namespace Brabevik.VPN.Win
{
    public class WindowsOpenVPNHelper : AbstractOpenVPNHelper
    {
        private ClientContainer<Brabevik.OpenVPN.ipc.IWCFService> _wcfClientContainer;

        public WindowsOpenVPNHelper()
        {
            _wcfClientContainer = new ClientContainer<Brabevik.OpenVPN.ipc.IWCFService>(
                "net.pipe://localhost/jdivpn/jdivpnservice"
            );
        }

        private void SetupWCFClient()
        {
            ServiceUtil.StartWindowsService();
        }

        protected override void ConnectWorkWithCA(
            string host,
            string caFilePath,
            string mode,
            ConnectWorkCallback callback
        )
        {
            // Stays -1 if the service call throws, and the callback then also receives the
            // exception.
            int exitCode = -1;
            Exception error = null;

            try
            {
                SetupWCFClient();
                exitCode = _wcfClientContainer.Client.RunOpenVPN(host, caFilePath, mode, 60);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (callback != null)
                callback(exitCode, error);
        }

        protected override void ConnectWorkWithConfig(
            string host,
            string configFile,
            ConnectWorkCallback callback    
        )
        {
            int exitCode = -1;
            Exception error = null;

            try
            {
                SetupWCFClient();
                exitCode = _wcfClientContainer.Client.RunOpenVPNWithConfigFile(
                    host,
                    configFile
                );
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (callback != null)
                callback(exitCode, error);
        }

        protected override void KillAllOpenVPNConnectionsWork(KillConnectionCallback callback)
        {
            
            // Any exception from the stop call is handed to the callback instead of being thrown.
            Exception err = null;

            try
            {
                _wcfClientContainer.Client.StopOpenVPN();
            }
            catch (Exception ex)
            {
                err = ex;
            }

            if (callback != null)
                callback(err);
        }

        protected override void OnManagementClientFatal(object sender, MessageArgs args)
        {
            Log.Error("OPEN_VPN", args.Message);
            // Matched case-insensitively by lowering the message before searching for the phrase.
            if (args.Message
                    .ToLower()
                    .Contains("there are no tap-windows adapters on this system"))
                OnTapDriverInstallationRequired();
            else 
                OnFatalError(args);
        }
    }
}
