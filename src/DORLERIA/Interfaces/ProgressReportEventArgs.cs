/*
 * Carries progress events for one operation; instances come only from Start and Stop, and the
 * shared OPID links a start event to its end event.
 */
using System;

namespace DORLERIA.Interfaces
{
    /// <summary>
    /// Contains the parameters for data trasfer events.
    /// </summary>
    public class ProgressReportEventArgs : EventArgs
    {
        public ProgressReportCode Code { get; }
        public long OPID { get; }
        public string Label { get; }

        private ProgressReportEventArgs(ProgressReportCode code, long opid, string label = null)
        {
            this.Code = code;
            this.OPID = opid;
            this.Label = label;
        }

        public static ProgressReportEventArgs Start(long opid, string label)
        {
            return new ProgressReportEventArgs(ProgressReportCode.start, opid, label);
        }

        /// <summary>
        /// Stop passes no label, so Label is null on end events.
        /// </summary>
        public static ProgressReportEventArgs Stop(long opid)
        {
            return new ProgressReportEventArgs(ProgressReportCode.end, opid);
        }
    }
}
