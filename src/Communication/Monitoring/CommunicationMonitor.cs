/*
 * Keeps one process-wide table of communication endpoints, keyed by protocol, remote endpoint and
 * actor, each remembering whether its latest state-changing report was a failure. The static
 * Report builds event args, finds or creates the matching entry under a lock on the dictionary,
 * and passes the code to that entry. It returns whether the entry's failed flag flipped. Status
 * takes a snapshot of every entry as plain status objects under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;

namespace Communication.Monitoring
{
    /// <summary>
    /// Monitors the aggregated state of multiple external communication entities: they can
    /// be symmetric (peer-to-peer), asymmetric (REST, WebDAV), active (outgoing
    /// communication) or passive (incoming communication).
    /// Reporting of the state is done by an external actor (e.g. an instance of the corresponding
    /// library).
    /// This object exists independently from any instantiated "engine".
    /// </summary>
    public class CommunicationMonitor : Common.Stateful.StatefulObject
    {
        /// <summary>
        /// Keyed by the string built in GetEntry; every read and write locks this dictionary object
        /// itself.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries;

        /// <summary>
        /// The single shared instance, created eagerly; the constructor is private, so all static
        /// calls go through it.
        /// </summary>
        public static CommunicationMonitor Instance { get; } = new CommunicationMonitor();

        private CommunicationMonitor ()
        {
            _entries = new Dictionary<string, Entry>();
        }

        public static bool Report (
            CommunicationMonitorEventCode eventcode,
            string protocol,
            string endpoint,
            string actor
        )
        {
            var args = new CommunicationMonitorEventArgs(eventcode, protocol, endpoint, actor);
            // True only when this report flips the entry's failed state. A brand-new entry starts
            // healthy, so a first Success returns false and a first failure returns true.
            return Instance.GetEntry(args).Report(args.Code);
        }

        public static void Report (
            CommunicationMonitorEventCode code,
            System.Net.EndPoint local,
            System.Net.EndPoint remote,
            params object[] parameters
        )
        {

        }

        private Entry GetEntry (CommunicationMonitorEventArgs args)
        {
            // OfType<string> drops null parts before joining, so protocol "dav", a null remote and
            // actor "x" give the key "dav|x".
            var key = new [] { args.Protocol, args.Remote, args.Actor }.OfType<string>().ToSeparatorList("|");
            var entry = (Entry) null;
            lock (_entries)
            {
                // The first event seen for a key becomes that entry's identity; later events only
                // update its failed state.
                if (!_entries.TryGetValue(key, out entry))
                {
                    entry = new Entry(args);
                    _entries.Add(key, entry);
                }
            }
            return entry;
        }

        public static IEnumerable<CommunicationMonitorStatus> Status
        {
            get { return Instance.GetStatus(); }
        }


        private IEnumerable<CommunicationMonitorStatus> GetStatus()
        {
            lock (_entries)
            {
                // ToList materialises inside the lock, so callers get a copy that later reports
                // cannot alter.
                return _entries.Values.Select(ConvertStatus).ToList();
            }
        }

        private CommunicationMonitorStatus ConvertStatus ( Entry entry )
        {
            // The times keep their defaults (an entry keeps none).
            var status = new CommunicationMonitorStatus();
            status.Protocol = entry.Protocol;
            status.Location = entry.Location;
            status.Actor = entry.Actor;
            status.IsFailed = entry.IsFailed;
            return status;
        }

        public static CommunicationMonitorEventHandler EventReported;

        /// <summary>
        /// A specific communication endpoint.
        /// </summary>
        private class Entry
        {
            /// <summary>
            /// Starts false, so an entry counts as healthy until some non-Success code is reported.
            /// </summary>
            public bool IsFailed { get; private set; }

            private CommunicationMonitorEventArgs FirstEvent { get; }

            private CommunicationMonitorEventCode LastCode { get; set; }

            public string Protocol { get { return FirstEvent.Protocol; } }

            public string Location { get { return FirstEvent.Remote; } }

            public string Actor { get { return FirstEvent.Actor; } }

            public Entry (CommunicationMonitorEventArgs e)
            {
                FirstEvent = e;
                // IsFailed is not set here; the code is applied by the Report call that the static
                // Report makes right after creation.
                LastCode = e.Code;
            }

            public bool Report (CommunicationMonitorEventCode code)
            {
                var modified = false;
                // Any code other than Success counts as a failure.
                var isfailed = (code != CommunicationMonitorEventCode.Success);
                // The assignment sits inside the condition, so modified is true only on a flip.
                // LastCode changes only then, so it holds the code of the last state change.
                if (modified = (IsFailed != isfailed))
                {
                    IsFailed = isfailed;
                    LastCode = code;
                }

                return modified;
            }
        }

    }

    /// <summary>
    /// Reports the details of an event on a communication entry. This is push model event reporting;
    /// data is supplied
    /// </summary>
    public class CommunicationMonitorEventArgs
    {
        public string Actor { get; }

        public CommunicationMonitorEventCode Code { get; }

        public string Protocol { get; }

        public string Local { get; }

        public string Remote { get; }

        public Object[] Parameters { get; }

        public CommunicationMonitorEventArgs(CommunicationMonitorEventCode code, string protocol, string endpoint, string actor, params object[] parameters)
        {
            Code = code;
            Parameters = parameters;
            Protocol = protocol;
            // The endpoint argument is stored as Remote, which later forms both the key and the
            // entry's Location.
            Remote = endpoint;
            Actor = actor;
        }
    }

    /// <summary>
    /// A plain data snapshot returned by Status; its fields are copied values, not links to the
    /// live entry.
    /// </summary>
    public class CommunicationMonitorStatus
    {
        public string Protocol;
        public string Location;
        public string Actor;
        public bool IsFailed;
        public DateTime CreationTime;
        public DateTime LastModified;
    }

}
