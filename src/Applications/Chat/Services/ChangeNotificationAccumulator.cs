/*
 * Collects changed paths in a dictionary keyed by path and guarded by a lock, so repeated reports
 * for the same path merge into one entry until a reader drains them all at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Applications.Chat.Services
{
    using Applications.Chat.Data;

    internal class ChangeNotificationAccumulator
    {
        public ChangeNotificationAccumulator()
        {
            _entries = new Dictionary<string, Entry>();
        }

        /// <summary>
        /// A path keeps the time of its first report; a later report for the same path only moves
        /// LastModified, so duplicates never add a second entry.
        /// </summary>
        public void AddModifiedPath(DateTime changetime, IEnumerable<string> pathlist)
        {
            lock (_entries)
            {
                foreach (var path in pathlist)
                {
                    Entry entry;
                    if (!_entries.TryGetValue(path, out entry))
                    {
                        entry = new Entry(changetime);
                        _entries.Add(path, entry);
                    }
                    else
                        entry.LastModified = changetime;
                }
            }
        }

        public ChangeNotificationCollection ReadChanges()
        {
            ChangeNotificationCollection result = new ChangeNotificationCollection();
            lock (_entries)
            {
                // The snapshot and the clear happen under one lock, so a path added concurrently
                // lands in this batch or the next and is not lost; records carry only the path,
                // not the timestamps.
                result.Records = _entries.Select((p) => new ChangeNotificationRecord(p.Key)).ToList();
                _entries.Clear();
            }
            return result;
        }


        private class Entry
        {
            public Entry(DateTime ts)
            {
                FirstModified = ts;
                LastModified = ts;
            }

            public DateTime FirstModified;
            public DateTime LastModified;
        }

        private Dictionary<string, Entry> _entries;
    }
}
