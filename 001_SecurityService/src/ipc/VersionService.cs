using System.ServiceModel;

namespace Engine.Win.ipc
{
    /// <summary>
    /// WCF hosts no contract without an operation; the services that have no other operations
    /// yet answer the product's version.
    /// </summary>
    [ServiceContract]
    public interface IVersionService
    {
        [OperationContract]
        string GetVersion();
    }

    /// <summary>
    /// Abstract, so only the feature services are hosted, and each answers the same VERSION_STRING.
    /// </summary>
    public abstract class VersionService : IVersionService
    {
        public string GetVersion()
        {
            return Engine.Win.SSApp.VERSION_STRING;
        }
    }
}
