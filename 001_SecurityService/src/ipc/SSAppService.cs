using System.ServiceModel;

namespace Engine.Win.ipc.SSApp
{
    /// <summary>
    /// Has no operation of its own; GetVersion from IVersionService keeps the contract hostable.
    /// </summary>
    [ServiceContract]
    public interface ISSAppService : IVersionService
    {
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SSAppService : VersionService, ISSAppService
    {
    }
}
