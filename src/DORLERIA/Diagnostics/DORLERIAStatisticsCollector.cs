/*
 * Reports statistics events only as trace output: ReportEvent logs a highlighted entry with a
 * stack trace when tracing is enabled for this class, and otherwise does nothing.
 */
using System;
using Common;
using Common.Stateful;

namespace DORLERIA.Diagnostics
{
    public static class DORLERIAStatisticsCollector
    {
        public static bool Verbose { get { return Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAStatisticsCollector)); } }

        public static void ReportEvent(System.Type origin, string eventid, string subject, Exception error = null)
        {
            // A null subject is left out of the header rather than printed.
            if (Verbose)
                Common.Log.CreateHighlight().WithHeader("P5003-22: statistics event [" + eventid + "]" + (subject != null ? " subject " + subject : "") + " reported.").WithStackTrace().Submit();
        }

    }
}
