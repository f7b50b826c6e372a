/*
 * Carries per-publication results of one announcement with its publication identifier.
 */
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    public class AnnouncementResult
    {
        public List<PublicationResult> Results;
        public string PublicationIdentifier;
    }
}
