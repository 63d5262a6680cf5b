using System.ServiceModel;

namespace Engine.Win.ipc.StartupPrograms
{
    /// <summary>
    /// Has no operation of its own; GetVersion from IVersionService keeps the contract hostable.
    /// </summary>
    [ServiceContract]
    public interface IStartupProgramService : IVersionService
    {
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class StartupProgramsService : VersionService, IStartupProgramService
    {
    }
}
