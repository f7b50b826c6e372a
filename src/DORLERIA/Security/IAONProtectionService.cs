using System.IO;
using System.Security.Cryptography.X509Certificates;

using DORLERIA.Security.Data;

using Security.Context;
using Security.P4363;

namespace DORLERIA.Security
{
    /// <summary>
    /// The workspace's protection service: creates, opens and saves user credentials (PFX files, PKCS#12 content,
    /// platform stores) and keeps the validator of the certificates it met.
    /// </summary>
    public interface IAONProtectionService
        : IDatabaseProtectionService
    {
        PfxCertificateValidator Validator { get; }

        SecurityStatusResult CreateCredential(CredentialParameters p);

        ISecurityContext OpenCredential(CredentialParameters p);

        ISecurityContext OpenCredential(X509Certificate2 c);

        ISecurityContext OpenCredential(X509Certificate2Collection col);

        void Save(ISecurityContext s, CredentialParameters p);

        /// <summary>
        /// Opens a PFX file; the password is a string, an IPasswordHandle or null.
        /// </summary>
        ISecurityContext Load(string filename, object password = null);

        ISecurityContext Load(byte[] data, string password, bool persistkeyset = true);

        /// <summary>
        /// Opens public certificate content (no private key).
        /// </summary>
        ISecurityContext Load(Stream certdata);
    }
}
