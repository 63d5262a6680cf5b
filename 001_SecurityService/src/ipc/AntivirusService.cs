using System.ServiceModel;
using AviraLib;

namespace Engine.Win.ipc.Antivirus
{
    [ServiceContract]
    public interface IAntivirusService
    {
        [OperationContract]
        string GetApiVersion();

        [OperationContract]
        string GetDefinitionVersion();

        [OperationContract]
        void PauseRealtimeScanner();
    }

    /// <summary>
    /// InstanceContextMode.Single: one instance serves every client and every call for as long as
    /// the host runs.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class AntivirusService : IAntivirusService
    {
        public string GetApiVersion()
        {
            return Scanner.ApiVersion;
        }

        public string GetDefinitionVersion()
        {
            return Scanner.DefinitionVersion;
        }

        public void PauseRealtimeScanner()
        {
            Scanner.PauseRealtime();
        }
    }
}
