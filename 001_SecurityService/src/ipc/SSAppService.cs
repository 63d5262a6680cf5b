using System.ServiceModel;

namespace Engine.Win.ipc.SSApp
{
    [ServiceContract]
    public interface ISSAppService
    {
        [OperationContract]
        string GetVersion();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SSAppService : ISSAppService
    {
        public string GetVersion()
        {
            return Engine.Win.SSApp.VERSION_STRING;
        }
    }
}
