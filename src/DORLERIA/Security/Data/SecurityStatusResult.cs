namespace DORLERIA.Security.Data
{
    /// <summary>
    /// What a credential is: its key, user name, the repository its certificate names, and whether its private key is at hand.
    /// </summary>
    public class SecurityStatusResult
    {
        public string KeyID;

        public string UserName;

        public string RepositoryURI;

        public bool HasPrivateKey;

        public string CertHashString;
    }
}
