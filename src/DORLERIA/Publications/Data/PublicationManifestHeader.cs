/*
 * Header data of a publication manifest: URI, content type, keywords, keys, signatures and
 * protection. ContentIndex is read from the attached Record and is null when no record is set.
 */
using System;
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    #region PublicationHeader

    public class PublicationManifestHeader
    {
        public string URI;

        public string ContentType;

        public string ContentIndex => Record?.ContentIndex;

        public string Nonce;

        public List<string> Keywords;

        public byte[] EncodedLocator;

        public byte[] PublicationKey;

        public PublicationRecord Record;

        public byte[] ContentKey;

        public DateTime PublicationTime;

        public List<PublicationSignature> Signatures;

        public Object Protection;
    }

    #endregion
}
