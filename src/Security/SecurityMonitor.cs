using Common;
using System;
using System.Collections.Generic;

namespace Security
{
    public static class SecurityMonitor
    {
        static Boolean Verbose => ClassTrace.IsTraceEnabled(typeof(Diagnostics.SecurityMonitorTraceFlag));
        static readonly HashSet<String> _already = new HashSet<string>();
        /// <summary>
        ///  Report a string.
        /// </summary>
        /// <param name="message"></param>
        public static void Report(String message)
        {
            // Each distinct message is logged once per process, so repeated failures do not flood
            // the log; the set is never cleared.
            if (Verbose) lock (_already) if (_already.Add(message)) // This no-reemit feature is due to some components trying to connect with nothing sensible to say, what we're looking for is causes (and there's usually a single/rather few causes to unauthorized misbehavior).
            Log.Network("{0}", message);
        }
        /// <summary>
        ///  Report an access control check.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="username"></param>
        /// <param name="privilege"></param>
        /// <param name="granted"></param>
        public static void ReportAccessCheck(String component, String username, String privilege, Boolean granted)
        {
            // Denials are logged as critical, grants at network level, both with a stack trace and
            // only when tracing is on.
            if (Verbose) Log.Create(granted ? LogSeverity.Network : LogSeverity.Critical).WithHeader("M4914-08: {0,-10} {1,-30} {2} {3}", component, username, privilege, granted ? "granted" : "denied").WithStackTrace().Submit();
        }
    }
}
