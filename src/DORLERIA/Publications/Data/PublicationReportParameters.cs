/*
 * Inputs for reporting a publication: actor, author, manifest kind, display text, timestamp,
 * publication results and references.
 */
using DORLERIA.Manifest;

using System;
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    #region PublicationReportParameters

    public class PublicationReportParameters
    {
        public string Actor;

        public string Author;

        public ManifestKind ManifestKind;

        public string DisplayName;

        public string Description;

        public DateTime Timestamp;
        
        public List<PublicationResult> PublicationResults;

        public List<PublicationReference> References;
    }

    #endregion
}
