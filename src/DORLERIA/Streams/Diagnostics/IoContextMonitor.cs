/*
 * Keeps process-wide counters of I/O contexts: every context reported as Created adds to the total
 * and active counts, and one reported Completed takes one from the active count. A completion that
 * carries an error also adds to the failed count. Statuses other than these two change no counter,
 * and when tracing is enabled each report is logged with a stack trace.
 */
using DORLERIA.Streams.IO;
using Common;
using System;
using System.Threading;

namespace DORLERIA.Streams.Diagnostics
{
    public class IoContextMonitor
    {
        #region Singleton

        private static readonly Lazy<IoContextMonitor> _instance = new Lazy<IoContextMonitor>(() => new IoContextMonitor());

        public static IoContextMonitor Instance => _instance.Value;

        #endregion

        #region Public counters


        /// <summary>
        /// The count of contexts reported Created since start or since the last Clear.
        /// </summary>
        public long TotalNumberOfOperations => _totalcount;

        public long NumberOfActiveOperations => _activecount;

        public IoContextMonitor()
        {

        }

        #endregion

        protected static bool Verbose => ClassTrace.IsTraceEnabled(typeof(IoContextMonitor));

        private long _totalcount;
        private long _activecount;
        private long _failedcount;

        /// <summary>
        /// Resets the total and active counts only; the failed count keeps growing.
        /// </summary>
        public void Clear()
        {
            _totalcount = 0;
            _activecount = 0;
        }

        /// <summary>
        /// The static entry point always counts on the shared instance, even when other instances
        /// have been built with the public constructor.
        /// </summary>
        public static void Report(IoContext context, IoContextStatusCode status, Exception error = null)
            => Instance.ReportWork(context, status, error);

        private void ReportWork(IoContext context, IoContextStatusCode status, Exception error)
        {
            if (Verbose)
            {
                // Top-level contexts log at verbose severity and nested ones at report severity.
                Log.Create(context.IsTop ? LogSeverity.verbose : LogSeverity.report)
                    .WithHeader("M4316-01: I/O context " + $"[{context}]".PadRight(60) + " status [" + status.ToString() + "].")
                    .WithStackTrace().Submit();
            }

            switch (status)
            {
                case IoContextStatusCode.Created:
                    // Interlocked keeps the counts exact when contexts on several threads report
                    // at the same time.
                    Interlocked.Increment(ref _totalcount);
                    Interlocked.Increment(ref _activecount);
                    break;
                case IoContextStatusCode.Completed:
                    Interlocked.Decrement(ref _activecount);
                    if (error != null)
                        Interlocked.Increment(ref _failedcount);
                    break;
            }
        }
    }
}
