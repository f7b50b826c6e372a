/*
 * Status of one publication: author, identifier, display text, manifest kind, references, event
 * history, and creation and modification times.
 */
using DORLERIA.Manifest;

using System;
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    #region PublicationStatusRecord

    public class PublicationStatusRecord
    {
        public string Author;

        public string PublicationIdentifier;

        public string DisplayName;

        public string Description;

        public ManifestKind ManifestKind;

        public List<PublicationReference> References;

        public List<PublicationHistoryRecord> History;

        public DateTime CreationTime;

        public DateTime ModifiedTime;
    }

    #endregion
}
