
namespace MIBEVIA.Data.Network
{
    /// <summary>
    /// A service's registration with the scheme: its credential (Base64), kind and host.
    /// </summary>
    public class ServiceRegistrationRequest
    {
        public string Credential;
        public ServiceKind Kind;
        public string MachineName;
        public string ProgramAssemblyName;
    }
}
