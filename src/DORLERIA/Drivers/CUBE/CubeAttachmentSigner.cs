/*
 * Signs attachments with the X.509 certificate of a security context. The certificate goes to the
 * X509AttachmentSigner base at construction. The RSA private key the base asks for is read from
 * that certificate through the GetRSAPrivateKeyDORLERIA extension.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Security;

using Security.Context;
using Security.Certificates;

using DORLERIA.Security;

using Common;

namespace DORLERIA.Drivers.CUBE
{
    // M4627-11
    public class CubeAttachmentSigner
        : X509AttachmentSigner
    {
        /// <summary>
        /// Holds the context the certificate came from, so subclasses can still reach it.
        /// </summary>
        protected ISecurityContext Security
        {
            get;
        }

        // M4627-13
        public CubeAttachmentSigner(ISecurityContext security)
            : base(security.GetX509Certificate2())
        {
            if (security==null) throw new ArgumentNullException(nameof(security));

            Security= security;
        }

        // M4627-15
        protected override RSA GetRSAPrivateKeyOverride()
        {
            return Certificate.GetRSAPrivateKeyDORLERIA();
        }
    }
}
