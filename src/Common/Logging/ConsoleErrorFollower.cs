/*
 * Writes each included message to standard error: the header alone in plain format, with the body
 * contents added in extended format. All text is assembled first and then written with a single
 * Write call.
 */
using System;
using System.Text;

namespace Common.Logging
{
    public class ConsoleErrorFollower : LogFollower
    {
        public override void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            if (IsIncluded(log, options))
            {
                bool extended = options.GetEffective(Format) == LogPrinterFormat.extended;
                var builder = new StringBuilder();
                builder.AppendLine(log.Header);
                if (extended && log.Body != null)
                {
                    object c;
                    foreach (var m in log.Body)
                    {
                        c = m.Content;
                        if (c is string)
                        {
                            builder.AppendLine((string)c);
                        }
                        else if (c is byte[])
                        {
                            builder.AppendLine(HexDump.Convert((byte[])c));
                        }
                        else
                        {
                            // Content that is neither a string nor a byte array is printed through
                            // string concatenation, so null content shows as "unknowcontent []."
                            builder.AppendLine("unknowcontent [" + c + "].");
                        }
                    }
                }
                Console.Error.Write(builder.ToString());
            }
        }
    }
}
