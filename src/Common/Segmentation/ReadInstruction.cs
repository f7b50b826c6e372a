/*
 * Keeps a sorted map of non-overlapping segments keyed by file offset, each pointing at a slice of
 * some content, and answers range reads against it. Write lays a new segment over the map and
 * trims or splits any segment it partly covers, so each surviving piece still points at the right
 * part of its content. Read turns a range into ReadInstruction values that cover it end to end,
 * with blank instructions of default content over holes. Both run under SyncRoot and walk the
 * entries with FindFirstBlock and GetEntry, whose tail sentinel past the last entry ends the loops
 * without bounds checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Common.Segmentation
{
    /// <summary>
    /// One step of a read: Length units starting at ContentOffset within Content, placed at
    /// FileOffset in the requested range; a blank step has default Content and ContentOffset 0.
    /// </summary>
    public class ReadInstruction<T>
    {
        public long FileOffset;
        public readonly long ContentOffset;
        public readonly long Length;
        public readonly T    Content;

        public ReadInstruction(long fileoffset, long offset, long length, T content)
        {
            Content       = content;
            FileOffset       = fileoffset;
            ContentOffset = offset;
            Length        = length;
        }

        public override string ToString()
        {
            string[] fields = new string[] 
            { 
                "0x" + FileOffset.ToString("X6"),
                "0x" + ContentOffset.ToString("X6"),
                "0x" + Length.ToString("X6"),
                Content?.ToString()?.SQLIDQuote() 
            };

            return GetType().Name + "(" + fields.ToSeparatorList() + ")";
        }
    }

    public class SegmentMap<T> : ISegmentMap<T>
    {
        /// <summary>
        /// A segment covering [Offset, Limit), with Limit exclusive; ContentOffset is where the
        /// segment starts within Content, so file offset x maps to ContentOffset + (x - Offset).
        /// </summary>
        protected class Entry
        {
            public T Content { get; }
            public long ContentOffset { get; }
            public long Limit { get; }
            public long Offset { get; }
            public long Length => Limit - Offset;
            public long TS { get; }
            /// <summary>
            /// True only for the sentinel LastEntry, whose Offset and Limit are both
            /// Int64.MaxValue.
            /// </summary>
            public bool IsTail => Offset == Int64.MaxValue;

            public Entry(long offset, long length, long ts, T content, long co = 0L)
            {
                Offset = offset;
                Limit = offset + length;
                ContentOffset = co;
                Content = content;
                TS = ts;
            }

            public override string ToString()
            {
                string offsetandlimit = Offset < Int64.MaxValue ? Offset.ToString("X8") + ".." + Limit.ToString("X8") : "EOF";
                string tswithoffsetelimit = "#" + TS.ToString("D4") + ": " + offsetandlimit;
                tswithoffsetelimit += " :" + ContentOffset.ToString("X6");
                tswithoffsetelimit += " :" + Length.ToString("X6");
                return "SEGMENT(" + tswithoffsetelimit + ")";
            }
        }

        /// <summary>
        /// Sentinel that GetEntry returns past the end; its MaxValue offset is above any real
        /// offset, so "starts before limit" tests fail there and loops stop.
        /// </summary>
        private static Entry LastEntry = new Entry(offset: Int64.MaxValue, length: 0, ts: 0L, content: default);
        virtual public bool CanWrite => true;
        /// <summary>
        /// Keyed by each entry's Offset, so iteration is in file order and no two entries can share
        /// a start offset.
        /// </summary>
        protected readonly SortedList<long, Entry> _entries;
        protected object SyncRoot { get; }

        public int SegmentCount => _entries.Count;

        public IEnumerable<T> Segments
        {
            get
            {
                // Copies the contents into an array inside the lock, so callers enumerate a
                // snapshot that later writes cannot change.
                lock (SyncRoot)
                    return _entries.Values.Select(e => e.Content).ToArray();
            }
        }

        public long Start => GetStartOffset();
        public long Limit => GetLimitOffset();

        public SegmentMap()
        {
            SyncRoot = new object();
            _entries = new SortedList<long, Entry>();
        }

        protected virtual bool Verbose => false;

        /// <summary>
        /// Logs a warning with a stack trace and then throws ApplicationException, using a default
        /// message when none is given.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (!condition)
            {
                message = message ?? "E4224-06: segment map check error.";
                Log.CreateWarning().WithHeader(message).WithStackTrace().Submit();
                throw new ApplicationException(message);
            }
        }

        /// <summary>
        /// Throws through Check if any entry does not start strictly after the previous one, or
        /// starts before the previous one's Limit, that is, if two segments overlap; the -1 seeds
        /// let a first entry at offset 0 pass.
        /// </summary>
        protected void CheckBlockMap()
        {
            long nextoffset = -1L, nextlimit = -1L;

            foreach (Entry e in _entries.Values)
            {
                Check(nextoffset < e.Offset);
                Check(nextlimit <= e.Offset);

                nextoffset = e.Offset;
                nextlimit  = e.Limit;
            }
        }

        /// <summary>
        /// This overload has no body, so it does nothing even in DEBUG builds; in other builds
        /// calls to either overload are dropped.
        /// </summary>
        [Conditional("DEBUG")]
        protected void Trace(string message, params object[] data)
        {
        }

        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
        }

        public T GetSegment(int index)
        {
            T content = default;

            lock (SyncRoot)
            {
                // Negative indexes count from the end: -1 with 5 entries reads index 4; anything
                // still outside 0..Count-1 makes the Values indexer throw.
                index = (index < 0) ? (_entries.Count + index) : index;

                content = _entries.Values[index].Content;
            }

            return content;
        }

        public void Clear()
        {
            lock (SyncRoot)
            {
                _entries.Clear();
            }
        }

        /// <summary>
        /// The newest call wins over whatever it overlaps, whatever ts is. New pieces collect in
        /// hold and replaced entries in kill, and the map changes only after the scan, so the index
        /// walk is not disturbed. Example: with one entry 0..20 at content offset 0, Write(5, 10)
        /// removes it and inserts 0..5 (co 0), the new 5..15, and 15..20 (co 15).
        /// </summary>
        public void Write(long offset, long length, long ts, T content, long co = 0L)
        {
            List<Entry>     hold = new List<Entry>();
            HashSet<Entry>  kill = new HashSet<Entry>();

            if (!CanWrite)
            {
                throw new InvalidOperationException("E4262-42: segment-map is read-only.");
            }

            if (!(length > 0L))
            {
                throw new ArgumentException("E4327-26: write length must be a positive integer.");
            }

            Entry entry = new Entry(offset: offset, length: length, ts: ts, content: content, co: co);

            lock (SyncRoot)
            {
                int eindex = FindFirstBlock(offset: offset);
                Entry estay = GetEntry(index: eindex);

                // FindFirstBlock can return the entry just before offset that ends at or before
                // it; then the first entry that may overlap is the next one, possibly the
                // sentinel.
                if (!(estay.Limit > offset))
                    estay = GetEntry(index: ++eindex);

                // The entry straddles the new start, so its part before offset survives; the entry
                // itself is still killed by the loop below, since its Offset is below limit.
                if (estay.Offset < offset) hold.Add(SplitEntryLeft(estay, offset));

                hold.Add(entry);
                long limit = entry.Limit;

                // Each entry that starts before the new limit is overlapped and removed; the
                // sentinel's MaxValue offset ends the loop.
                while (!estay.IsTail && estay.Offset < limit)
                {
                    kill.Add(estay);

                    // An entry reaching past the new limit keeps its tail, and SplitEntryRight
                    // advances its ContentOffset by the cut length.
                    if (limit < estay.Limit)
                        hold.Add(SplitEntryRight(estay, limit));

                    estay = GetEntry(index: ++eindex);
                }

                // Removals must come before additions: a kept or new piece can reuse a killed
                // entry's Offset key, and SortedList.Add throws on a duplicate key.
                foreach (Entry k in kill) _entries.Remove(k.Offset);
                foreach (Entry h in hold) _entries.Add(h.Offset, h);
            }
        }

        /// <summary>
        /// The result is gap-free from offset: whenever an instruction starts after the running
        /// offset, a blank instruction fills the space first. It is built inside the lock because
        /// ReadInstructions is lazy and touches _entries only while enumerated.
        /// </summary>
        public IEnumerable<ReadInstruction<T>> Read(long offset, long length)
        {
            List<ReadInstruction<T>> instructions = new List<ReadInstruction<T>>();

            lock (SyncRoot)
            {
                foreach (ReadInstruction<T> ins in ReadInstructions(offset, length))
                {
                    if (offset < ins.FileOffset)
                    {
                        instructions.Add(GetBlankRead(offset, ins.FileOffset - offset));
                        offset = ins.FileOffset;
                    }

                    instructions.Add(ins);
                    offset += ins.Length;
                }
            }

            return instructions;
        }

        private Entry GetEntry(int index)
        {
            Entry e;

            if (0 <= index)
            {
                // Indexes at or past Count give the sentinel instead of throwing, so callers can
                // step with ++index freely; only a negative index is rejected.
                e = (index < _entries.Count) ? _entries.Values[index] : LastEntry;
            }
            else throw new ArgumentException("E4463-01: invalid index.");

            return e;
        }

        /// <summary>
        /// A binary search algorithm to find the index of the first 
        /// segment that contains the specified location.
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        private int FindFirstBlock(long offset)
        {
            // Lower-bound search: index ends as the number of entries whose Offset is below
            // offset, and step is the width of the range still undecided.
            int index, step = _entries.Count, countup = step;

            for (index = 0; 0 < step;)
            {
                int middle = index + step / 2;
                Entry e = _entries.Values[middle];
                if (e.Offset < offset)
                {
                    index = middle + 1; step -= (step / 2 + 1);
                }
                else step /= 2;
            }

            // Steps back one when the found entry, or the sentinel past the end, starts after
            // offset. Example with entries at 0, 10 and 20, each of length 10: offset 15 searches
            // to 2, which starts after 15, so 1 is returned; offset 20 returns 2; offset 35
            // returns 2, whose Limit 30 callers must still check. An empty map returns 0.
            if (0 < index && index <= countup)
            {
                Entry e = (index < countup) ? _entries.Values[index] : LastEntry;
                if (offset < e.Offset) index--;
            }

            return index;
        }

        private Entry SplitEntryLeft(Entry e, long offset)
        {
            Check(e.Offset < offset && offset < e.Limit);
            return new Entry(e.Offset, offset - e.Offset, e.TS, e.Content, e.ContentOffset);
        }

        private Entry SplitEntryRight(Entry e, long offset)
        {
            Check(offset < e.Limit);
            // Example: splitting 10..30 with content offset 100 at 18 gives 18..30 with content
            // offset 108.
            return new Entry(offset, e.Limit - offset, e.TS, e.Content, e.ContentOffset + (offset - e.Offset));
        }

        /// <summary>
        /// Smallest argument, or Int64.MaxValue when none are given.
        /// </summary>
        private long Min(params long[] arguments)
        {
            long min = Int64.MaxValue;

            foreach (long argument in arguments)
            {
                min = Math.Min(min, argument);
            }

            return min;
        }

        /// <summary>
        /// Example with entries 0..10 and 20..30, reading 20 from 5 (limit 25): data 5..10 at
        /// content offset 5, blank 10..20, then data 20..25 at content offset 0.
        /// </summary>
        private IEnumerable<ReadInstruction<T>> ReadInstructions(long offset, long length)
        {
            long limit = offset + length; // limit is exclusive, so read up to limit-1
            int index = FindFirstBlock(offset);
            Entry current = GetEntry(index);

            Check((offset <= limit), "E4463-02: offset beyond limit.");

            Entry next;

            // Each pass looks at current and the entry after it; entries ending at or before the
            // running offset are skipped.
            for (; !current.IsTail && offset < limit; current = next)
            {
                next = GetEntry(++index);

                // does the segment contain the required offset?
                if (!(current.Limit > offset))
                {
                    continue;
                }

                else if (offset < next.Offset)
                {
                    if (offset < current.Offset)
                    {
                        // Hole before current: a blank runs up to current's start, cut at limit,
                        // and the walk stops if that already reaches limit.
                        ReadInstruction<T> e = GetBlankRead(offset, Min(current.Offset, limit) - offset);
                        yield return e; offset += e.Length;
                        if (!(offset < limit)) break;
                    }

                    Check(current.Offset <= offset);
                    // The data piece ends at the earliest of the next entry's start, this entry's
                    // end and the requested limit.
                    long end = Min(next.Offset, current.Limit, limit);

                    if (offset < end)
                    {
                        ReadInstruction<T> e = new ReadInstruction<T>(offset, offset - current.Offset + current.ContentOffset, end - offset, current.Content);
                        yield return e; offset = end;
                    }
                }
            }

            // Covers whatever lies past the last entry, or the whole range when the map is empty.
            if (offset < limit)
            {
                ReadInstruction<T> e = GetBlankRead(offset, limit - offset);
                yield return e;
            }
        }

        private ReadInstruction<T> GetBlankRead(long fileoffset, long length)
        {
            return new ReadInstruction<T>(fileoffset, 0L, length, default);
        }

        protected long GetStartOffset() => 0L;

        /// <summary>
        /// Limit of the highest-keyed entry, which under the no-overlap rule is the end of the
        /// mapped space; 0 when empty.
        /// </summary>
        protected long GetLimitOffset() => 0 < _entries.Count ? _entries.Last().Value.Limit : 0L;
    }
}
