using System.ServiceModel;

namespace Engine.Win.ipc.Firewall
{
    /// <summary>
    /// Has no operation of its own; GetVersion from IVersionService keeps the contract hostable.
    /// </summary>
    [ServiceContract]
    public interface IFirewallService : IVersionService
    {
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class FirewallService : VersionService, IFirewallService
    {
    }
}
