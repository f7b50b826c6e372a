/*
 * Turns an arbitrary log argument into message content. Strings and StringBuilders become text,
 * byte arrays become binary content, existing content passes through unchanged, exceptions become
 * a text report, and anything else is formatted inside brackets.
 */
namespace Common.Logging
{
    using System;
    using System.Text;

    public class LogContentConverter
    {
        public ILogMessageContent ConvertToLogContent(object argument)
        {
            if (argument is string s)
            {
                return new LogMessageTextContent(data: s);
            }

            if (argument is byte[] a)
            {
                return new LogMessageBinaryContent(data: a);
            }

            if (argument is StringBuilder b)
            {
                return new LogMessageTextContent(data: b.ToString(), contenttype: "text/plain");
            }

            if (argument is ILogMessageContent c)
            {
                return c;
            }

            if (argument is Exception e)
            {
                return ConvertException(e);
            }

            // The fallback uses string concatenation, so 42 gives "[42]" and null gives "[]".
            return new LogMessageTextContent(data: "[" + argument + "]");
        }


        /// <summary>
        /// The report starts with the exception's summary string and a blank line, followed by the
        /// outermost exception's ToString output, which in .NET already includes the inner
        /// exceptions.
        /// </summary>
        private ILogMessageContent ConvertException(Exception error)
        {
            var firstexception = true;
            var buffer = new StringBuilder();
            buffer.AppendLine(error.ToSummaryString());
            buffer.AppendLine();
            while (error != null)
            {
                if (!firstexception)
                {
                    buffer.AppendLine(new string('_', 60));
                }

                if (firstexception)
                {
                    buffer.AppendLine(error.ToString());
                    firstexception = false;
                }

                error = error.InnerException;
            }

            return new LogMessageTextContent(
                data: buffer.ToString(),
                contenttype: "text/plain");
        }
    }
}
