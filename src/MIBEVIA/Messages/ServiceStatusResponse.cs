using MIBEVIA.Messages.Abstract;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// A service's status: the credential it works under.
    /// </summary>
    public class ServiceStatusResponse : ServiceResponse
    {
        public CredentialData Credential;
    }
}
