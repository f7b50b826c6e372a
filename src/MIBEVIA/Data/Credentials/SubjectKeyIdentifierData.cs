/*
 * Credential data that names a key by its identifier bytes; ToString renders it as KEYID(...)
 * through the digest formatter.
 */
using Common;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data.Credentials
{
    public class SubjectKeyIdentifierData : CredentialData
    {
        public byte[] KeyIdentifier;

        public override string ToString() => "KEYID(" + Common.DigestFormatter.To20String(KeyIdentifier) + ")";
    }
}
