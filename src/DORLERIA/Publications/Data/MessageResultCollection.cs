/*
 * A list of message results together with a total count.
 */
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    #region MessageResultCollection

    public class MessageResultCollection
    {
        public List<MessageResult> Messages;

        public int TotalCount;
    }

    #endregion
}
