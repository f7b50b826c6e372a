/*
 * Gathers per-procedure call counts and running average durations. A VdbCallReport starts its
 * stopwatch when it is constructed and stops it in Completed. ReportCall reads the elapsed time,
 * so it should run after Completed. A lazily created singleton keeps one entry per stored
 * procedure name and pools all plain SQL text under one key. A lock on the dictionary guards both
 * updates and snapshots.
 */
using SOLDATRA.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SOLDATRA.Diagnostics
{
    class VdbCallReport
    {
        public System.Data.CommandType CommandType { get; }
        public string CommandText { get; }
        public Exception Error { get; private set; }
        public Stopwatch Watch { get; }

        public VdbCallReport(System.Data.CommandType type, string text)
        {
            this.CommandType = type;
            this.CommandText = text;
            this.Watch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Stopping the watch freezes Elapsed, which ReportCall reads later.
        /// </summary>
        public void Completed(Exception error)
        {
            this.Watch.Stop();
            this.Error = error;
        }
    }

    public class VdbCallStatisticsEntry
    {
        public string ProcedureName;
        public int CallCount;
        public double AverageDuration;
    }


    public class VdbStatisticsCollector
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first calls share one instance.
        /// </summary>
        private static readonly Lazy<VdbStatisticsCollector> _instance
            = new Lazy<VdbStatisticsCollector>(
                () => new VdbStatisticsCollector());

        public static VdbStatisticsCollector Instance => _instance.Value;

        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        private VdbStatisticsCollector()
        {
        }

        internal void ReportCall(VdbCallReport  report)
        {
            Entry  entry;
            var elapsed = report.Watch.Elapsed.TotalSeconds;
            // Stored procedures are keyed by their command text. Every other command type shares
            // one bucket, so ad hoc SQL does not create an entry per statement.
            var procedure = report.CommandType == System.Data.CommandType.StoredProcedure ? report.CommandText : "(sql-command-text)";
            
            lock (_entries)
            {
                if(!_entries.TryGetValue(procedure,  out entry))
                { 
                    entry = new Entry();
                    entry.ProcedureName = procedure;
                    _entries.Add(procedure, entry);
                }
                
                // Incremental mean. With 2 calls averaging 3 s, a new 6 s call gives (2*3 + 6) / 3
                // = 4 s. The count is raised afterwards, so the formula uses the old count.
                entry.AverageDuration = (entry.CallCount * entry.AverageDuration + elapsed) / (entry.CallCount + 1);
                entry.CallCount++;
            }
        }

        public IEnumerable<VdbCallStatisticsEntry> Entries
        { 
            get
            { 
                // Returns a new list, but its items are the live Entry objects, so later reports
                // can still change their fields.
                lock(_entries)
                    return _entries.Values.ToList();
            }
        }

        /// <summary>
        /// Private subclass, so only the collector creates entries, while callers see the public
        /// base type.
        /// </summary>
        class Entry : VdbCallStatisticsEntry {};
    }
}
