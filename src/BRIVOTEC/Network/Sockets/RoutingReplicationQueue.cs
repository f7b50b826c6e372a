/*
 * Buffers routing rules in strictly rising timestamp order for replication. Writers append only
 * rules newer than the last accepted one, readers drain batches from the front, and Commit records
 * the highest acknowledged timestamp. First tracks the oldest queued timestamp and Last the newest
 * accepted one, and IsInTransmission compares Commited against Last. Write, Read, Commit and Reset
 * all lock the list, so producers and consumers may run on different threads.
 */
#undef VERBOSE
#define VERBOSE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using Common;
using BRIVOTEC.Network.Routing;
using NPR = Common.Log;

namespace BRIVOTEC.Network.Sockets
{
    class RoutingReplicationQueue
    {
        public Int32 Count => _queue.Count;

        /// <summary>
        /// True while some accepted rule is newer than the highest committed timestamp, for example
        /// Last 10:05 with Commited 10:03.
        /// </summary>
        public Boolean IsInTransmission => Commited < Last;

        public Boolean IsDataPending => 0 < _queue.Count;

        public DateTime Commited { get; private set; }

        public DateTime First { get; private set; }

        public DateTime Last { get; private set; }

        public Int32 TotalCount => _totalcount;

        private readonly List<RoutingRule> _queue;

        /// <summary>
        /// Counts every rule ever accepted; Reset does not clear it.
        /// </summary>
        private Int32 _totalcount;

        // - CTOR

        public RoutingReplicationQueue()
        {
            _queue = new List<RoutingRule>();
        }

        // - OVERWRITE

        public override String ToString() => GetType().Name;

        // - TRACE

        private void Trace(String message) => NPR.CreateDebug().WithHeader($"[{this,-30}] {message}").Submit();

        [Conditional("VERBOSE")]
        private void TraceLeave(String method) => Trace("@" + method.PadRight(16) + ": " + Count.ToString().PadLeft(5) + ": " + First.ToString("O") + ", " + Last.ToString("O"));

        // - FUNCTION/API - WRITE

        public Boolean Write(RoutingData routingdata)
        {
            Boolean result = false;

            // The overload below takes the same lock again, which Monitor allows on one thread. A
            // null Rules collection leaves the result false.
            lock (_queue)
            {
                IEnumerable<RoutingRule> data = routingdata.Rules;
                if (null != data) result = Write(data);
            }

            return result;
        }

        public Boolean Write(IEnumerable<RoutingRule> rules)
        {
            Boolean result;

            lock (_queue)
            {
                // The result tells whether the queue was empty before this call, not whether any
                // rule was accepted. Writing to an empty queue returns true even if every rule is
                // rejected.
                Boolean retval = 0 == _queue.Count;
                result = retval;
                foreach (RoutingRule rule in rules)
                {
                    // A rule whose timestamp equals or precedes Last is dropped with a warning.
                    // First is set only by the first accepted rule going into an empty queue.
                    if (Last < rule.Timestamp)
                    {
                        if (retval)
                        {
                            First = rule.Timestamp;
                            retval = false;
                        }
                        _queue.Add(rule);
                        _totalcount++;
                        Last = rule.Timestamp;
                    }
                    else NPR.CreateWarning().WithHeader("W4031-01: routing replication sequence invalid, ignored.").Submit();
                }
            }

            return result;
        }

        // - FUNCTION/API - READ

        public IEnumerable<RoutingRule> Read(Int32 maxcount = Int32.MaxValue)
        {
            List<RoutingRule> result = new List<RoutingRule>();

            lock (_queue)
            {
                // maxcount is decremented at each test, so zero or less returns an empty list. For
                // example, maxcount 2 with five queued removes two and leaves three.
                while (0 < maxcount-- && 0 < _queue.Count)
                {
                    result.Add(_queue[0]);
                    _queue.RemoveAt(0);
                }
                UpdateTimes();
            }

            return result;
        }

        // - FUNCTION/API - CONTROL

        public void Commit(DateTime commited)
        {
            lock (_queue)
            {
                // Commit only moves forward; an older timestamp leaves Commited unchanged.
                Commited = Commited < commited ? commited : Commited;
            }
        }

        public void Reset()
        {
            lock (_queue)
            {
                _queue.Clear();
                // Zeroing Last lets rules with any later timestamp be accepted again.
                First = Last = Commited = default;
            }
        }

        // - INTERNALS

        private void UpdateTimes()
        {
            // Once the queue is drained, First collapses onto Last, so an empty queue reports
            // First equal to Last.
            if (0 < _queue.Count)
                First = _queue[0].Timestamp; else
                First = Last;
        }
    }
}
