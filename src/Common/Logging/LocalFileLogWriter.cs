/*
 * Appends each log message's header as one line to a text file, optionally prefixed with the time
 * since UniqueTimeSource.StartTime and the writing thread's id, and ignores any failure to write.
 */
namespace Common.Logging
{
    using System;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public class LocalFileLogWriter : ILogFollower
    {
       private readonly string _filepath;

        public bool IncludeTimestamp { get; set; }

        public LogSeverity MinimumSeverity { get; set; }

        public LogPrinterFormat Format { get; set; }

        public LocalFileLogWriter(string filepath)
        {
            this._filepath = filepath;

            this.IncludeTimestamp = true;
        }

        public void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            var buffer = new StringBuilder();

            try
            {
                if (IncludeTimestamp)
                {
                    // Seconds since start, padded to 10 characters with three decimals; for
                    // example, 12.5 s gives "T+   12.500s".
                    buffer.AppendFormat($"T+{(log.EventTime - UniqueTimeSource.StartTime).TotalSeconds,10:0.000s}");
                    // The managed thread id as six hex digits; for example, 26 gives ":00001A".
                    buffer.AppendFormat($":{Thread.CurrentThread.ManagedThreadId:X6}");
                    buffer.Append(": ");
                }

                // CRLF pairs become LF, so a multi-line header uses the same line ending as the
                // "\n" appended after it.
                buffer.Append(ConvertLineEndings(log.Header));
                buffer.Append("\n");

                // Opens, appends to and closes the file for each message, creating the file if
                // needed.
                System.IO.File.AppendAllText(_filepath, buffer.ToString());
            }
            catch (Exception)
            {
                // Hrmf, we're writing to the file, what happens if we cannot write to the file?
            }
        }

        private string ConvertLineEndings(string argument)
        {
            return new Regex("\r\n").Replace(
                argument,
                new MatchEvaluator((m) => "\n"));
        }
    }
}
