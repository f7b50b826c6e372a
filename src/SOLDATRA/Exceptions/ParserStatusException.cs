/*
 * Status error that can also carry where in the SQL text it arose. The reader-based constructors
 * copy the reader's current location, and the wrapping constructor reuses the inner error's status
 * and message.
 */
using SOLDATRA.Language;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Exceptions
{
    public class ParserStatusException : StatusException
    {
        /// <summary>
        /// The protected setter lets subclasses fill this in; the public constructor leaves it
        /// null.
        /// </summary>
        public SourceLocation Location { get; protected set; }

        public ParserStatusException(DB_STATUS status, string message)
            : base(status, message)
        {
        }

        internal ParserStatusException(ISQLParserContext reader, DB_STATUS status, string message)
            : base(status, message)
        {
            this.Location = reader.Location;
        }

        internal ParserStatusException(ISQLParserContext reader, StatusException inner)
            : base(inner.Status, inner.Message, inner)
        {
            this.Location = reader.Location;
        }
    }
}
