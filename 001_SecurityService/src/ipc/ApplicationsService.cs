using System.ServiceModel;

namespace Engine.Win.ipc.Applications
{
    [ServiceContract]
    public interface IApplicationsService
    {
        [OperationContract]
        string GetVersion();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ApplicationsService : IApplicationsService
    {
        public string GetVersion()
        {
            return Engine.Win.SSApp.VERSION_STRING;
        }
    }
}
