/*
 * Prints included messages through a ConsoleWriter and colors the header line by severity. In
 * extended format with a non-empty body, it prints the body between two underscore rules as wide
 * as the buffer. All output for one message is written while holding the writer's SyncRoot, so
 * Submit calls that lock it do not mix their lines. Any exception raised while printing is
 * swallowed inside Submit.
 */
using System;
using System.Threading;

namespace Common.Logging
{
    public class ConsoleLogFollower : LogFollower
    {
        public virtual bool IncludeTimestamp { get; set; }
        /// <summary>
        /// Exposes the writer's own lock, so derived followers can order their output with this
        /// class's writes.
        /// </summary>
        protected object SyncRoot
        {
            get { return Writer.SyncRoot; }
        }
        protected ConsoleWriter Writer { get; private set; }
        public ConsoleLogFollower()
        {
            Writer = new ConsoleWriter(false);
        }
        public override void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            // The catch below discards every exception, so a console failure never reaches the
            // caller of Submit.
            try
            {
                if (IsIncluded(log, options))
                {
                    lock (SyncRoot)
                    {
                        bool extended = options.GetEffective(Format) == LogPrinterFormat.extended;
                        bool first;
                        // Precedence reads this as (extended & Body not null) && Length not 0, so
                        // Length is only read when extended is true and Body is not null.
                        var wantspacer = extended & log.Body != null && log.Body.Length != 0;
                        if (wantspacer)
                        {
                            Writer.WriteLine(new string('_', Writer.BufferWidth));
                        }
                        SetSeverityColor(log.Severity);
                        if (IncludeTimestamp)
                        {
                            // Elapsed seconds since UniqueTimeSource.StartTime, right-aligned in
                            // ten characters with three decimals: 12.3456 prints as "T+
                            // 12.346s".
                            Writer.Write(String.Format("T+{0,10:0.000s}", (log.EventTime - UniqueTimeSource.StartTime).TotalSeconds));
                            // Thread id in six hex digits, e.g. 26 prints as ":00001A"; the next
                            // field marks worker threads with W.
                            Writer.Write(String.Format(":{0:X6}", Thread.CurrentThread.ManagedThreadId));
                            Writer.Write(":" + (WaitableContext.IsWorker ? "W" : " "));
                            Writer.Write(": ");
                        }
                        Writer.WriteLine(log.Header);
                        Writer.ClearColor();
                        if (extended & wantspacer)
                        {
                            first = true;
                            foreach (var m in log.Body)
                            {
                                object c = m.Content;
                                // A blank line separates consecutive body entries but is not
                                // written before the first one.
                                if (first)
                                {
                                    first = false;
                                }
                                else
                                {
                                    Writer.WriteLine();
                                }
                                // Only strings and byte arrays are printed; other content is
                                // skipped.
                                if (c is string)
                                {
                                    Writer.WriteMultiLine((string)c);
                                }
                                else if (c is byte[])
                                {
                                    Writer.WriteMultiLine(HexDump.Convert((byte[])c));
                                }
                            }
                            Writer.WriteLine();
                            Writer.WriteLine(new string('_', Writer.BufferWidth));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Tests thresholds from highest down, so the first one the severity reaches picks the
        /// color; network, forward and restraint match only exactly, and any other value keeps the
        /// color reset by ClearColor.
        /// </summary>
        private void SetSeverityColor(LogSeverity severity)
        {
            Writer.ClearColor();
            if (severity >= LogSeverity.fatal)
            {
                Writer.SetColor(ConsoleColor.Red);
            }
            else if (severity >= LogSeverity.error)
            {
                Writer.SetColor(ConsoleColor.Yellow);
            }
            else if (severity >= LogSeverity.observation)
            {
                Writer.SetColor(ConsoleColor.Green);
            }
            else if (severity >= LogSeverity.audit)
            {
                Writer.SetColor(ConsoleColor.White);
            }
            else if (severity >= LogSeverity.diversion)
            {
                Writer.SetColor(ConsoleColor.Magenta);
            }
            else if (severity >= LogSeverity.action)
            {
                Writer.SetColor(ConsoleColor.Cyan);
            }
            else if (severity >= LogSeverity.detail)
            {
                Writer.SetColor(ConsoleColor.DarkGray);
            }
            else if (severity == LogSeverity.network)
            {
                Writer.SetColor(ConsoleColor.DarkGray);
            }
            else if (severity == LogSeverity.forward)
            {
                Writer.SetColor(ConsoleColor.DarkGray);
            }
            else if (severity == LogSeverity.restraint)
            {
                Writer.SetColor(ConsoleColor.DarkRed);
            }
        }
    }
}
