/*
 * Subject header type; the one-argument constructor sets the name to "Subject".
 */
namespace Serialization.MIME.Headers
{
    public class SubjectHeader: InternetHeader
    {
        public SubjectHeader(string key, string value): base(key, value)
        {
        }

        public SubjectHeader(string value)
            : base("Subject", value)
        {
        }
    }
}
