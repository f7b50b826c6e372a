/*
 * Collects the segment data a repository write produced and the digest of the written content.
 */
using System.Collections.Generic;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Read;

namespace DORLERIA.Streams.IO
{
    public class RepositoryWriteResult
    {
        public List<SegmentData> Segments { get; }

        public byte[] Digest { get; set; }

        public RepositoryWriteResult()
        {
            Segments = new List<SegmentData>();
        }

        public void AddSegment(SegmentData argument)
        {
            Segments.Add(argument);
        }
    }
}
