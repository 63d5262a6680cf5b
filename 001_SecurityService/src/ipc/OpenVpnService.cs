using System.ServiceModel;

namespace Engine.Win.ipc.VPN
{
    /// <summary>
    /// Has no operation of its own; GetVersion from IVersionService keeps the contract hostable.
    /// </summary>
    [ServiceContract]
    public interface IOpenVpnService : IVersionService
    {
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class OpenVpnService : VersionService, IOpenVpnService
    {
    }
}
