using System.ServiceModel;

namespace Engine.Win.ipc.Firewall
{
    [ServiceContract]
    public interface IFirewallService
    {
        [OperationContract]
        string GetVersion();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class FirewallService : IFirewallService
    {
        public string GetVersion()
        {
            return Engine.Win.SSApp.VERSION_STRING;
        }
    }
}
