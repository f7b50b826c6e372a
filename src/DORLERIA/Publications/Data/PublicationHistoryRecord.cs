/*
 * One event in a publication's history: who acted, when, and which kind, also as text.
 */
using System;

namespace DORLERIA.Publications.Data
{
    #region PublicationHistoryRecord

    public class PublicationHistoryRecord
    {
        public string Actor;

        public DateTime EventTime;

        public PublicationEventKind EventKind;

        public string EventKindText;
    }

    #endregion
}
