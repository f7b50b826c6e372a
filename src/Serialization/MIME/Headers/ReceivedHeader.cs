/*
 * Header type for Received fields, passing its key and value to InternetHeader.
 */
namespace Serialization.MIME.Headers
{
    public class ReceivedHeader: InternetHeader
    {
        public ReceivedHeader(string key, string value): base(key, value)
        {
        }
    }
}
