/*
 * Reads a range from a static segment: it opens the segment's stream, sets its position to
 * ContentOffset and makes one Read into the caller's buffer. The stream is disposed after the
 * read. Result.Bytes is whatever that single Read returned, which may be less than Length, and any
 * exception goes to SetComplete.
 */
using System;
using System.IO;

using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadStaticTask : RepositoryReadBufferBaseTask
    {
        public RepositoryReadStaticTask(StaticSegment segment, long contentoffset, byte[] buffer, long offset, long length)
            : base(contentoffset, buffer, offset, length)
        {
            this.Segment = segment;
        }

        protected StaticSegment Segment { get; }

        protected override void OnStart()
        {
            Exception error = null;
            try
            {
                using (Stream s = Segment.GetStream())
                {
                    s.Position = this.ContentOffset;
                    Result.Bytes = s.Read(Buffer, BufferOffset, Length);
                }
            }
            catch (Exception oops)
            {
                error = oops;
            }
            SetComplete(error);
        }
    }
}
