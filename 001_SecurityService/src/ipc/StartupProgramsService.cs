using System.ServiceModel;

namespace Engine.Win.ipc.StartupPrograms
{
    [ServiceContract]
    public interface IStartupProgramService
    {
        [OperationContract]
        string GetVersion();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class StartupProgramsService : IStartupProgramService
    {
        public string GetVersion()
        {
            return Engine.Win.SSApp.VERSION_STRING;
        }
    }
}
