/*
 * Groups publication results with the announcement results produced alongside them.
 */
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    #region PublicationResultCollection

    public class PublicationResultCollection
    {
        public List<PublicationResult> Results;

        public List<AnnouncementResult> Notifications;
    }

    #endregion
}
