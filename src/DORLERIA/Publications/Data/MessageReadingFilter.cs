/*
 * One property and value pair for filtering messages while reading.
 */
namespace DORLERIA.Publications.Data
{
    #region MessageReadingFilter

    public class MessageReadingFilter
    {
        public string Property;

        public string Value;
    }

    #endregion
}
