using System.ServiceModel;

namespace Engine.Win.ipc.VPN
{
    [ServiceContract]
    public interface IOpenVpnService
    {
        [OperationContract]
        string GetVersion();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class OpenVpnService : IOpenVpnService
    {
        public string GetVersion()
        {
            return Engine.Win.SSApp.VERSION_STRING;
        }
    }
}
