using Security.P4363;

namespace SOLDATRA.BlockDevices
{
    /// <summary>
    /// How a container is protected: the protection method, the identifier of its key and the
    /// credential that opens the key.
    /// </summary>
    public class ProtectionParameters
    {
        public string Method;
        public string KeyIdentifier;
        public ICredential Credential;

        /// <summary>
        /// What to do with the protection: null or "add" adds it to the container.
        /// </summary>
        public string Action;
    }
}
