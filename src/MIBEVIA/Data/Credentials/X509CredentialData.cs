/*
 * Credential data that holds X.509 content as raw bytes.
 */
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data.Credentials
{
    public class X509CredentialData : CredentialData
    {
        public byte[] Content;
    }
}
