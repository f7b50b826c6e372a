using MIBEVIA.Messages.Abstract;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Network;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// A service's status: its kind and the credential it works under.
    /// </summary>
    public class ServiceStatusResponse : ServiceResponse
    {
        public ServiceKind Kind;
        public CredentialData Credential;
    }
}
