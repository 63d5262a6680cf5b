using System.ServiceModel;

namespace Engine.Win.ipc.Applications
{
    /// <summary>
    /// Has no operation of its own; GetVersion from IVersionService keeps the contract hostable.
    /// </summary>
    [ServiceContract]
    public interface IApplicationsService : IVersionService
    {
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ApplicationsService : VersionService, IApplicationsService
    {
    }
}
