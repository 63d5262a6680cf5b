using System.ServiceModel;

namespace Engine.Win.ipc.JunkShredder
{
    /// <summary>
    /// Has no operation of its own; GetVersion from IVersionService keeps the contract hostable.
    /// </summary>
    [ServiceContract]
    public interface IJunkShredderService : IVersionService
    {
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class JunkShredderService : VersionService, IJunkShredderService
    {
    }
}
