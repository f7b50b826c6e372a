using System.Collections.Generic;

namespace Common.Segmentation
{
    /// <summary>
    /// Non-overlapping file ranges mapped to content; a write replaces what it overlaps, a read
    /// returns the pieces that cover a range.
    /// </summary>
    public interface ISegmentMap<T>
    {
        bool CanWrite { get; }
        int SegmentCount { get; }
        IEnumerable<T> Segments { get; }
        long Start { get; }
        long Limit { get; }

        T GetSegment(int index);
        void Clear();
        void Write(long offset, long length, long ts, T content, long co = 0L);
        IEnumerable<ReadInstruction<T>> Read(long offset, long length);
    }
}
