using System;
using Brabevik.Async;

namespace Brabevik.OpenVPN
{
    /// <summary>
    /// Runs the platform's connect and kill work on a worker thread and hands it the caller's
    /// callback. While a connect runs, OpenVPN's management interface is read for fatal errors.
    /// </summary>
    public abstract class AbstractOpenVPNHelper
    {
        /// <summary>
        /// Replaced on every Connect; KillAllOpenVPNConnections leaves it alone.
        /// </summary>
        private ManagementClient _managementClient;

        public event EventHandler TapDriverInstallationRequired;
        public event EventHandler<MessageArgs> FatalError;

        /// <summary>
        /// The port of OpenVPN's management interface on 127.0.0.1.
        /// </summary>
        public int ManagementPort { get; set; } = 7505;

        public IAsyncResult Connect(string host, string caFilePath, string mode, ConnectWorkCallback callback)
        {
            StartManagementClient();
            // The management client starts before the work, so its 30-second retry window covers
            // OpenVPN's startup. longRunning gives the work a thread of its own.
            return AsyncHelper.BeginExecute(() => ConnectWorkWithCA(host, caFilePath, mode, callback), null, true);
        }

        public IAsyncResult Connect(string host, string configFile, ConnectWorkCallback callback)
        {
            StartManagementClient();
            return AsyncHelper.BeginExecute(() => ConnectWorkWithConfig(host, configFile, callback), null, true);
        }

        public IAsyncResult KillAllOpenVPNConnections(KillConnectionCallback callback)
        {
            return AsyncHelper.BeginExecute(() => KillAllOpenVPNConnectionsWork(callback), null, true);
        }

        protected abstract void ConnectWorkWithCA(string host, string caFilePath, string mode, ConnectWorkCallback callback);

        protected abstract void ConnectWorkWithConfig(string host, string configFile, ConnectWorkCallback callback);

        protected abstract void KillAllOpenVPNConnectionsWork(KillConnectionCallback callback);

        private void StartManagementClient()
        {
            // Disposing the previous client ends its reader, so fatal lines meant for an earlier
            // connect are not raised again.
            if (_managementClient != null)
                _managementClient.Dispose();
            _managementClient = new ManagementClient(ManagementPort);
            _managementClient.Fatal += OnManagementClientFatal;
            _managementClient.Start();
        }

        /// <summary>
        /// Virtual, so a platform can react to a fatal line before or instead of raising
        /// FatalError.
        /// </summary>
        protected virtual void OnManagementClientFatal(object sender, MessageArgs args)
        {
            OnFatalError(args);
        }

        protected void OnTapDriverInstallationRequired()
        {
            if (TapDriverInstallationRequired != null)
                TapDriverInstallationRequired(this, EventArgs.Empty);
        }

        protected void OnFatalError(MessageArgs args)
        {
            if (FatalError != null)
                FatalError(this, args);
        }
    }
}
