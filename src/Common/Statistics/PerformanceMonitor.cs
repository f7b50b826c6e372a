/*
 * Aggregates timing reports into running statistics per event key. The dictionary holding them is
 * also the lock object for every read and write. ReportEvent creates a status the first time a key
 * appears, then updates the average, total, count and throughput. GetStatus hands out memberwise
 * clones, so callers get snapshots rather than the live entries. Instance is a lazily created
 * shared monitor, but the public constructor also allows separate ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Statistics
{
    public class PerformanceMonitor
    {
        private readonly Dictionary<string, PerformanceStatus> _statusmap;
        private static readonly Lazy<PerformanceMonitor> _instance = new Lazy<PerformanceMonitor>( () => new PerformanceMonitor() );

        public static PerformanceMonitor Instance => _instance.Value;

        public PerformanceMonitor()
        {
            _statusmap = new Dictionary<string, PerformanceStatus>();
        }

        /// <summary>
        /// Duration is read as the total time of the Count events it reports.
        /// </summary>
        public void ReportEvent( PerformanceData pdata )
        {
            lock( _statusmap )
            {
                if( !_statusmap.TryGetValue( pdata.EventKey, out PerformanceStatus status ) )
                {
                    status = new PerformanceStatus();
                    status.EventKey = pdata.EventKey;
                    _statusmap.Add( pdata.EventKey, status );
                }

                if( 0 < pdata.Count )
                {
                    // This is the running per-event average, equal to total duration divided by
                    // count. Example: Count 2 with average 1.5, then a report of Duration 3 and
                    // Count 1, gives (1.5·2+3)/3 = 2. The guard skips the update when the report
                    // carries no events.
                    status.AverageDuration = ( status.AverageDuration * status.Count + pdata.Duration ) / ( status.Count + pdata.Count );
                }

                status.TotalDuration += pdata.Duration;
                status.Count += pdata.Count;

                if( 0 < status.TotalDuration )
                {
                    // Events per second. Example: Count 3 over 6 seconds gives 0.5. The guard
                    // above avoids dividing by zero.
                    status.Throughput = status.Count / status.TotalDuration;
                }
            }
        }

        public IEnumerable<PerformanceStatus> GetStatus()
        {
            lock( _statusmap )
            {
                // ToList materialises the clones while the lock is still held.
                return _statusmap.Values.Select( e => e.Clone() ).ToList();
            }
        }

        public PerformanceStatus GetStatus( string perfkey )
        {
            // Stays null for an unknown key, so callers get null rather than an exception.
            PerformanceStatus status = null;
            lock( _statusmap )
            {
                if( _statusmap.TryGetValue( perfkey, out status ) )
                {
                    status = status.Clone();
                }
            }
            return status;
        }
    }

    public class PerformanceStatus
    {
        public string EventKey;
        public double Throughput;
        public double TotalDuration;
        public double AverageDuration;
        public long Count;

        internal PerformanceStatus()
        {
        }

        internal PerformanceStatus Clone()
        {
            var clone = (PerformanceStatus)MemberwiseClone();
            clone.EventKey = EventKey;
            return clone;
        }
    }
}
