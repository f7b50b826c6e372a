/*
 * Tracks one entry per consensus key and decides which keys to refresh next. Entries are indexed
 * by score in an ascending sorted map. GetNextConsensusKeysToRefresh takes the lowest-scored
 * entries for as long as the RateComputer allows. GetNextConsensusKeysToRefreshByLastChecked
 * instead takes the least recently checked entries, in a count derived from elapsed time. Either
 * way a handed-out entry goes into the pending set, and Captured or Discarded later take it out
 * and report a completion to the RateComputer. Scores come from LoadingCompleted for every known
 * key and from Captured when a newer master list arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Statistics;
using BRIVOTEC.Network;
using Common;
using Common.Collections;
using Common.Stateful;


namespace BRIVOTEC.Consensus
{
    class RefreshMonitor : StatefulObject, IRefreshMonitor
    {
        /// <summary>
        /// All known entries by key, guarded by locking on the dictionary itself in GetEntry and
        /// RemoveEntry.
        /// </summary>
        private readonly Dictionary<ConsensusKey, Entry> _entries;
        /// <summary>
        /// Time of the last fully enumerated ByLastChecked call. It starts at DateTime.MinValue, so
        /// the first call sees a huge gap, which is clamped to 5 seconds.
        /// </summary>
        private DateTime _lasttrigger;

        /// <summary>
        /// Entries handed out for refresh and not yet completed. ReportComplete counts a completion
        /// only when removal from this set succeeds, so a capture for a key that was never handed
        /// out does not feed the measured rate.
        /// </summary>
        private readonly HashSet<Entry> _pending;
        /// <summary>
        /// Maps a score to the entries with that score. Ascending key order makes the first pair
        /// the lowest score. An entry sits in at most one set, and its MappedScore records which
        /// one.
        /// </summary>
        private readonly SortedDictionary<double, OrderedSet<Entry>> _affinitymap;

        private readonly RateComputer _ratecomputer;

        public double RefreshRate
        {
            get => _ratecomputer.TargetRate;
            set => _ratecomputer.TargetRate = value;
        }

        /// <summary>
        /// With a limit of 1, GetNextConsensusKeysToRefreshByLastChecked yields only while nothing
        /// is pending and the computed count is at most 1.
        /// </summary>
        public int RefreshLimit => 1;

        public RefreshMonitor()
        {
            _entries = new Dictionary<ConsensusKey, Entry>();
            _affinitymap = new SortedDictionary<double, OrderedSet<Entry>>();
            _pending = new HashSet<Entry>();

            _ratecomputer = new RateComputer();
        }

        public string Tag { get; set; }

        protected bool Verbose => false;

        public override string ToString()
        {
            return GetType().Name + "(" + Tag + ")";
        }

        /// <summary>
        /// Entry.Captured updates the score only for a newer master list, but the pending entry is
        /// completed either way.
        /// </summary>
        public void Captured(MasterList ml, double score, int position)
        {
            var entry = GetEntry(ml.ConsensusKey);
            entry.Captured(ml, score, position);
            ReportComplete(entry);
        }

        public void Detected(ConsensusKeySetupData data)
        {
            GetEntry(data.Key).Detected(data);
        }

        /// <summary>
        /// createif is false, so a discard for an unknown key creates nothing. A known entry is
        /// removed from both indexes before it is completed.
        /// </summary>
        public void Discarded(ConsensusKey key)
        {
            var entry = GetEntry(key, false);
            if (entry != null)
            {
                entry.Discarded();
                ReportComplete(entry);
            }
        }

        public void Lost(ConsensusKey key)
        {
            GetEntry(key).Lost();
        }

        /// <summary>
        /// Recomputes every known entry's score against the new address and routing and reindexes
        /// it, overwriting scores set earlier by Captured.
        /// </summary>
        public void LoadingCompleted(NetworkAddress address, RoutingVector routing)
        {
            foreach (var entry in _entries.Values)
            {
                var candidate = ConsensusCycleOperations.GetCandidate(address, routing, entry.Key);
                entry.SetInitialScore(candidate.Score);
            }

            Trace(Verbose, "M4775-07: affinity map contains " + _affinitymap.Count +  " entries.");
        }

        /// <summary>
        /// Lazy iterator: nothing is scheduled until the result is enumerated, and each MoveNext
        /// asks the RateComputer first. Enumeration ends at the first refusal or when the map is
        /// empty. A yielded entry has left the map and only returns to it through UpdateMapping.
        /// </summary>
        public IEnumerable<ConsensusKey> GetNextConsensusKeysToRefresh()
        {
            while (_ratecomputer.Schedule())
            {
                var entry = GetNextMapping();
                if (entry != null)
                {
                    _pending.Add(entry);
                    yield return entry.Key;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The count is ceil(elapsed seconds * RefreshRate), with elapsed time clamped to [0.1, 5].
        /// For example, rate 0.2 and 5 s give ceil(1.0) = 1, so one key is yielded if nothing is
        /// pending. Rate 2 and 1.3 s give ceil(2.6) = 3, which exceeds RefreshLimit, so nothing is
        /// yielded. Keys come oldest LastCheckedTS first, and each one is stamped with the current
        /// time so it moves to the back.
        /// </summary>
        public IEnumerable<ConsensusKey> GetNextConsensusKeysToRefreshByLastChecked()
        {
            var now = DateTime.UtcNow;
            var dt = (now - _lasttrigger).TotalSeconds;
            if (5d < dt) dt = 5d;
            if (dt < 0.1) dt = 0.1;
            var count = (int)Math.Ceiling(dt * RefreshRate);
            if (count + _pending.Count <= RefreshLimit)
            {
                foreach (var entry in _entries.Values.OrderBy(e => e.LastCheckedTS).Take(count))
                {
                    entry.UpdateLastChecked();
                    Trace(true, "M4775-01: key " + entry.Key.To7String() + " schedule refresh ...");
                    _pending.Add(entry);
                    yield return entry.Key;
                }
            }

            // Runs only when the caller enumerates to the end, because this is an iterator body.
            _lasttrigger = now;
        }

        private void RemoveMapping(Entry entry)
        {
            lock (_affinitymap)
            {
                // A null MappedScore means the entry is not indexed; clearing it below marks the
                // entry as unmapped.
                if (entry.MappedScore is double old)
                {
                    if (_affinitymap.TryGetValue(old, out var set))
                    {
                        // Empty sets are dropped so that empty buckets do not accumulate in the
                        // map.
                        if (set.Remove(entry) && 0 == set.Count)
                        {
                            _affinitymap.Remove(old);
                        }
                    }

                    entry.MappedScore = null;
                }
            }
        }

        /// <summary>
        /// Moves the entry into the bucket for its current Score. The nested RemoveMapping call
        /// retakes the same lock, which C# allows because lock is reentrant for the owning thread.
        /// </summary>
        private void UpdateMapping(Entry entry)
        {
            var current = entry.Score;
            lock (_affinitymap)
            {
                RemoveMapping(entry);
                if (!_affinitymap.TryGetValue(current, out var set))
                {
                    set = new OrderedSet<Entry>();
                    _affinitymap.Add(current, set);
                
                }
                set.Add(entry);
                entry.MappedScore = current;
            }
        }

        /// <summary>
        /// Removes and returns the first entry of the lowest-score bucket, or returns null when the
        /// map is empty; in that case FirstOrDefault yields a pair with a null Value. The loop
        /// drops emptied buckets and keeps looking if RemoveFirst returns null.
        /// </summary>
        private Entry GetNextMapping()
        {
            Entry entry = null;
            lock (_affinitymap)
            {
                while (true)
                {
                    var pair = _affinitymap.FirstOrDefault();
                    var set = pair.Value;
                    if (set != null)
                    {
                        entry = set.RemoveFirst();
                        if (0 == set.Count)
                        {
                            _affinitymap.Remove(pair.Key);
                        }

                        if (entry != null)
                            break;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return entry;
        }

        /// <summary>
        /// Looks up an entry and, when it is absent, creates and registers one. With createif false
        /// it does not create an entry and may return null.
        /// </summary>
        private Entry GetEntry(ConsensusKey key, bool createif = true)
        {
            Entry entry = null;
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out entry) && createif)
                {
                    entry = new Entry(this, key);
                    _entries.Add(key, entry);
                }
            }

            return entry;
        }

        /// <summary>
        /// Only an entry that is still registered is removed from the affinity map.
        /// </summary>
        private void RemoveEntry(Entry entry)
        {
            lock (_entries)
            {
                if (_entries.Remove(entry.Key))
                {
                    RemoveMapping(entry);
                }
            }
        }

        private void ReportComplete(Entry entry)
        {
            if (_pending.Remove(entry))
            {
                _ratecomputer.Report();
            }
        }

        /// <summary>
        /// Per-key state: master and check timestamps, the current score, and the score under which
        /// the entry is indexed in the parent's affinity map.
        /// </summary>
        private class Entry
        {
            public Entry(RefreshMonitor parent, ConsensusKey key)
            {
                Parent = parent;
                Key = key;
                // -1 marks a score that has been neither computed by LoadingCompleted nor
                // captured.
                Score = -1;
            }

            public ConsensusKey Key { get; }
            public RefreshMonitor Parent { get; }

            public DateTime LastMasterTS { get; private set; }
            public DateTime LastCheckedTS { get; private set; }

            public double Score { get; private set; }
            /// <summary>
            /// The score under which the entry is stored in the affinity map, or null when it is
            /// not stored there.
            /// </summary>
            internal double? MappedScore;

            public void Detected(ConsensusKeySetupData data)
            {
                UpdateMasterTS(data.MasterTS);
            }

            public void Lost()
            {
            }

            public void Captured(MasterList ml, double score, int position)
            {
                // Detected also advances LastMasterTS. So a Captured whose timestamp Detected has
                // already recorded leaves Score and the index unchanged.
                if(UpdateMasterTS(ml.Timestamp))
                {
                    Score = score;
                    Parent.UpdateMapping(this);
                }
            }

            public void SetInitialScore(double score)
            {
                Score = score;
                Parent.UpdateMapping(this);
            }

            public void Discarded()
            {
                Parent.RemoveEntry(this);
            }

            /// <summary>
            /// Records the timestamp and returns true only when it is strictly newer; equal or
            /// older timestamps are ignored.
            /// </summary>
            private bool UpdateMasterTS(DateTime masterTS)
            {
                bool result = false;
                if (LastMasterTS < masterTS)
                {
                    LastMasterTS = masterTS;
                    result = true;
                }
                return result;
            }

            public void UpdateLastChecked()
            {
                LastCheckedTS = DateTime.UtcNow;
            }
        }
    }
}
