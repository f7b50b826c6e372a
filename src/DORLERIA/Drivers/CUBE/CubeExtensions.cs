using System;
using System.Net.Http;
using System.Security.Cryptography;

using Security.Context;
using Security.Cryptography;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Security;
using DRATAVEL.Security.Synchronous;

using Common;

using DORLERIA.Drivers.CUBE;

namespace DORLERIA.Drivers.CUBE
{
    // M4653-04
    public static class CubeExtensions
    {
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
            // Invalid or missing anchor key or parameters are rejected before any key material is
            // touched.
            if (!tbs.IsValid())
                throw new ArgumentException("E4819-04: attachment signature parameters missing.");

            sref= security.GetSignerReference();
            asigner= new CubeAttachmentSigner(security);
            rc= new AttachmentSignatureFormatter(asigner)
                .ComputeSignature(sref, tbs, default(DateTime));

            return rc;
        }
    }
}
