/*
 * Signs attachments with the X509 certificate of a credential, which must implement
 * ICredentialX509 or the cast throws.
 */
using MIBEVIA.Security;
using DRATAVEL.Security;
using System.Security.Cryptography.X509Certificates;

namespace MIBEVIA.Network.Services
{
    internal class CubeAttachmentSigner : X509AttachmentSigner
    {
        public CubeAttachmentSigner(ICredential credential)
            : base(((ICredentialX509)credential).Certificate)
        {
        }
    }
}
