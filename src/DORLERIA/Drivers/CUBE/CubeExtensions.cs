/*
 * Extension methods that turn a security context into attachment-signing inputs.
 * ComputeAttachmentSignature first checks the anchor key and the attach parameters. It then
 * resolves the signer reference through GetSignerReference. Finally an
 * AttachmentSignatureFormatter signs them with a CubeAttachmentSigner built over the same context.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;

using Security.Context;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Security;

using Common;

using DORLERIA.Converters;
using DORLERIA.Drivers.CUBE;

namespace DORLERIA.Drivers.CUBE
{
    // M4653-04
    public static class CubeExtensions
    {
        /// <summary>
        /// A trusted name is a user name and key identifier pair already; any other name (e.g.
        /// 'user1/KEYID') is parsed.
        /// </summary>
        public static SignerReference GetSignerReference(this ISecurityContext security)
        {
            if (security.IsTrustedName)
            {
                return new SignerReference() { UserName = security.UserName, KeyIdentifier = security.KeyIdentifier };
            }
            return QualifiedUserNameConverter.Parse(security.UserName);
        }

        public static AttachmentSignature ComputeAttachmentSignature(
            this ISecurityContext security,
            byte[] anchorkey,
            AttachParameters insert)
        {
            AttachmentToBeSigned tbs;
            AttachmentSignature rc;
            IAttachmentSigner asigner;
            SignerReference sref;

            tbs= new AttachmentToBeSigned(anchorkey, insert);
            // The check runs before the signer or its certificate is created, so incomplete
            // parameters fail with E4819-04 and not with a signing error.
            if (!tbs.IsValid())
                throw new ArgumentException("E4819-04: attachment signature parameters missing.");

            sref= security.GetSignerReference();
            asigner= new CubeAttachmentSigner(security);
            // The signing time is passed as default(DateTime); what that value means is left to
            // the formatter.
            rc= new AttachmentSignatureFormatter(asigner)
                .ComputeSignature(sref, tbs, default(DateTime));

            return rc;
        }
    }
}
