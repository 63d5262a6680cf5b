using System.ServiceModel;

namespace Engine.Win.ipc.JunkShredder
{
    [ServiceContract]
    public interface IJunkShredderService
    {
        [OperationContract]
        string GetVersion();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class JunkShredderService : IJunkShredderService
    {
        public string GetVersion()
        {
            return Engine.Win.SSApp.VERSION_STRING;
        }
    }
}
