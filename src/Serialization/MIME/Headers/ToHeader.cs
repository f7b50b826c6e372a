/*
 * To header whose addresses ParticipantHeader parses from text or takes as given; constructors
 * without a key set the name to "To", and the params form accepts addresses listed inline.
 */
using System.Collections.Generic;

namespace Serialization.MIME.Headers
{
    public class ToHeader: ParticipantHeader
    {
        public ToHeader(string key, string value): base(key, value)
        {
        }

        public ToHeader(string key, IEnumerable<MimeMailAddress> arguments)
            : base(key, arguments)
        {
        }

        public ToHeader(params MimeMailAddress[] arguments)
            : base("To", arguments)
        {
        }

        public ToHeader(string value)
            : base("To", value)
        {
        }
    }
}
