using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Common;

namespace DRATAVEL.Data
{
    /// <summary>
    /// Signature details attached to content; the fields are filled by the caller and sent as is.
    /// </summary>
    public class AttachmentSignature
    {
        /// <summary>
        /// Method used to create a digital signature.
        /// </summary>
        public SignatureMethod Method;

        /// <summary>
        /// Identifier indicating which secret key generated
        /// this signature.
        /// </summary>
        public String KeyIdentifier;

        /// <summary>
        /// If <see cref="KeyIdentifier" /> does not match a known internal digital signature,
        /// this property indicates which user name or application performed the signature.
        /// </summary>
        public String UserName;

        /// <summary>
        /// Time stamp of the signing event.
        /// </summary>
        public DateTime SignatureTime;

        /// <summary>
        /// Encoded digital signature.
        /// </summary>
        public byte[] VerifyData;
    }
}
