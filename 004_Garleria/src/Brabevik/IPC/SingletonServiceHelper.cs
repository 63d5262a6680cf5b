using System;
using System.ServiceModel;

namespace Brabevik.IPC
{
    /// <summary>
    /// Holds the one TService of the process and hosts it with WCF over a named pipe.
    /// </summary>
    public static class SingletonServiceHelper<TService, TContract> where TService : TContract, new()
    {
        /// <summary>
        /// Lazy makes exactly one instance, even when first read on several threads at once.
        /// </summary>
        private static readonly Lazy<TService> _instance = new Lazy<TService>(() => new TService());
        private static ServiceHost _host;

        public static TService Instance
        {
            get { return _instance.Value; }
        }

        public static void StartServer(string address)
        {
            // Hosting an instance needs InstanceContextMode.Single on TService, as the services
            // here declare; otherwise Open throws.
            _host = new ServiceHost(Instance);
            _host.AddServiceEndpoint(typeof(TContract), new NetNamedPipeBinding(), address);
            _host.Open();
        }

        public static void StopServer()
        {
            // Does nothing when no server runs.
            if (_host != null)
                _host.Close();
            _host = null;
        }
    }
}
