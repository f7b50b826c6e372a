namespace DORLERIA.Security.Data
{
    /// <summary>
    /// What implements a private key, its size and key exchange algorithm, and whether it can sign.
    /// </summary>
    public class SecurityKeyProviderInfo
    {
        public string Implementation;

        public int KeySize;

        public string KeyExchange;

        public bool HasPrivateKey;
    }
}
