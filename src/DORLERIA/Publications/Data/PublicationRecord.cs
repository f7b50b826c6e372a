using System;
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    #region PublicationOutputs

    /// <summary>
    /// A stored publication with its content, keys, location and signatures.
    /// </summary>
    public class PublicationRecord
    {
        /// <summary>
        /// Provides the key to the anchor of this publication.
        /// </summary>
        public byte[] AnchorKey;

        /// <summary>
        /// The raw published bytes, kept alongside their content key and type.
        /// </summary>
        public byte[] Content;

        public byte[] ContentKey;

        public string ContentType;

        /// <summary>
        /// An index file reference. This might be an embedded node (for document nodes) or a named associated resource dependency (for declaration nodes).
        /// </summary>
        public string ContentIndex;

        public DateTime PublicationTime;

        public string RepositoryLocation;

        public List<PublicationSignature> Signatures;
    }

    #endregion
}
