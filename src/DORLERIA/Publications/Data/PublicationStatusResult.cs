/*
 * Wraps a list of publication status records.
 */
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    #region PublicationStatusResult

    public class PublicationStatusResult
    {
        public List<PublicationStatusRecord> Records;
    }

    #endregion
}
