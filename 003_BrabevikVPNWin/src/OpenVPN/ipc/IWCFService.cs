using System.ServiceModel;

namespace Brabevik.OpenVPN.ipc
{
    /// <summary>
    /// Served by OVPN.Service.exe (Windows service "OVPNService"), which runs OpenVPN with the
    /// rights the client lacks. That program is not part of this repository.
    /// </summary>
    [ServiceContract]
    public interface IWCFService
    {
        /// <summary>
        /// The int results are decided by the service; this contract only carries them.
        /// </summary>
        [OperationContract]
        int RunOpenVPN(string host, string caFilePath, string mode, int seconds);

        [OperationContract]
        int RunOpenVPNWithConfigFile(string host, string configFile);

        [OperationContract]
        void StopOpenVPN();
    }
}
