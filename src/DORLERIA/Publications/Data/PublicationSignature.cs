/*
 * One signature on a publication: signer name, raw data, disposition and any error.
 */
using System;

namespace DORLERIA.Publications.Data
{
    public class PublicationSignature
    {
        public string UserName;

        public object OriginalData;

        public SignatureDisposition Disposition;

        public Exception Error;
    }
}
