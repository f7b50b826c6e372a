/*
 * Stands for a stream section whose content already exists as a repository segment. It records
 * that segment at the content offset instead of writing data, and it completes immediately.
 */
using System.Linq;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;
using Common;

namespace DORLERIA.Streams.IO.Write
{
    internal class RepositoryCloneTask : RepositoryWriteSectionTask
    {
        public RepositoryCloneTask(StreamSection section, long contentoffset, RepositorySegment rseg) : base(section, contentoffset)
        {
            Segment = rseg;
        }

        public RepositorySegment Segment { get; }

        public override string ToDebugString(int depth = 0)
        {
            return base.ToDebugString(depth) + "\n" + new { Section, Result = Result.Segments.FirstOrDefault() }.ToDebugString();
        }

        protected override void OnStart()
        {
            Result.AddSegment(new SegmentData(Section, ContentOffset, Segment));
            // Completes synchronously with no error, because no I/O is involved.
            SetComplete(null);
        }
    }
}
