/*
 * Outcome of publishing one content item: repository bindings, content key and type, index, the
 * change set involved and collected signatures.
 */
using System.Collections.Generic;
using DORLERIA.Changes;

namespace DORLERIA.Publications.Data
{
    #region PublicationResult

    public class PublicationResult
    {
        #region 1.1. Properties.

        public List<PublicationBinding> Bindings;

        public byte[] ContentKey;

        public string ContentType;

        /// <summary>
        /// An index such as 'index.xhtml'.
        /// </summary>
        public string Index;

        public ChangeSet ChangeSet;

        public List<PublicationSignature> Signatures;

        #endregion
    }

    #endregion
}
