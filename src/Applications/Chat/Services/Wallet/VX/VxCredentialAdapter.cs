/*
 * Presents a chat security context as the ICredential and ICredentialX509 that the MIBEVIA account
 * uses, reading every value from the context on each access instead of storing copies.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Security;
using Applications.Chat.Data;
using Common;
using MIBEVIA.Converters;
using MIBEVIA.Data.Network;
using MIBEVIA.Security;

namespace Applications.Chat.Services.Wallet.VX
{
    internal class VxCredentialAdapter : ICredential, ICredentialX509
    {
        protected Security.Context.ISecurityContext Security { get; }
        public X509Certificate2 Certificate => this.Security.GetX509Certificate2(false);

        /// <summary>
        /// The context holds the key identifier as Base32 text, which is decoded to raw bytes here.
        /// </summary>
        public byte[] KeyIdentifier => Base32Encoding.GetBytes(Security.KeyIdentifier);
        public string DisplayName => Security.CommonName;
        public DateTime NotBefore => Certificate.NotBefore;
        public DateTime NotAfter => Certificate.NotAfter;
        public byte[] RawData => Security.GetEncodedCertificate();
        /// <summary>
        /// Falls back to unspecified when the certificate carries no service-kind extension.
        /// </summary>
        public ServiceKind ServiceKind => this.Security.GetX509Certificate2(false).GetServiceKindExtension()?.ServiceKind ?? ServiceKind.unspecified;

        public VxCredentialAdapter(Security.Context.ISecurityContext security)
        {
            this.Security = security ?? throw new ArgumentNullException(nameof(security));
        }
    }
}
