/*
 * Plain holder pairing a content type string with its content object.
 */
namespace Common.Logging
{
    class ArchivedLogContent : ILogMessageContent
    {
        public string ContentType { get; set; }
        public object Content { get; set; }
    }
}
