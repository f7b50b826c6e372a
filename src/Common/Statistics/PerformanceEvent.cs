/*
 * Times a scope and reports its elapsed time to the shared PerformanceMonitor when disposed. The
 * constructor records the UTC start time, binds Submit to the monitor's ReportEvent and sets the
 * count to 1. Dispose sends one PerformanceData per event key, in set order, each carrying the
 * same count.
 */
using System;
using System.Collections.Generic;

namespace Common.Statistics
{
    using Common.Collections;

    public class PerformanceData
    {
        public string EventKey;
        public double Duration;
        public long Count;
    }
    public class PerformanceEvent : IDisposable
    {
        OrderedSet<string> _eventkeys;

        public DateTime StartTime { get; }
        public IEnumerable<string> EventKeys => _eventkeys;
        public Action<PerformanceData> Submit { get; }
        /// <summary>
        /// Count sent with every key. Set it above 1 when the timed scope covered a batch, because
        /// the monitor reads Duration as the total for Count events.
        /// </summary>
        public int NumberOfEvents { get; set; }

        public PerformanceEvent( params string[] eventkeys )
        {
            StartTime = DateTime.UtcNow;
            Submit = PerformanceMonitor.Instance.ReportEvent;
            NumberOfEvents = 1;
            _eventkeys = new OrderedSet<string>( eventkeys );
        }

        public bool AddEventKey( string argument ) => _eventkeys.Add( argument );

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing )
        {
            if( Submit != null )
            {
                PerformanceData data;
                foreach( var eventkey in EventKeys )
                {
                    data = new PerformanceData();
                    data.Count = NumberOfEvents;
                    // Elapsed time is read again inside the loop, so later keys report slightly
                    // larger durations than earlier ones.
                    data.Duration = ( DateTime.UtcNow - StartTime ).TotalSeconds;
                    data.EventKey = eventkey;
                    Submit.Invoke( data );
                }
            }
        }
    }
}
