/*
 * Paging, sorting and filter settings for reading messages. WithFilter creates the filter list on
 * first use and returns the same instance, so calls chain.
 */
using System.Collections.Generic;

namespace DORLERIA.Publications.Data
{
    #region MessageReadingParameters

    public class MessageReadingParameters
    {
        public int Offset;

        public int Fetch;

        public string SortingKey;

        public bool Descending;

        public List<MessageReadingFilter> Filters;

        public MessageReadingParameters WithFilter(string property, string value)
        {
            Filters = Filters ?? new List<MessageReadingFilter>();
            Filters.Add(new MessageReadingFilter() { Property = property, Value = value });
            return this;
        }
    }

    #endregion
}
