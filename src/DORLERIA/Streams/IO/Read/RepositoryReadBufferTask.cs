/*
 * Serves a read from an in-memory buffer segment by copying Length bytes, starting at
 * ContentOffset, into the caller's buffer at BufferOffset. The copy runs synchronously in OnStart.
 * Result.Bytes is set only after the whole copy succeeds, and any exception from Array.Copy, such
 * as a range that falls outside either array, is passed to SetComplete instead of being thrown.
 */
using System;

using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadBufferTask : RepositoryReadBufferBaseTask
    {
        public RepositoryReadBufferTask(BufferSegment bseg, long contentoffset, byte[] buffer, long bufferoffset, long count)
            : base(contentoffset, buffer, bufferoffset, count)
        {
            this.Segment = bseg;
        }

        protected BufferSegment Segment { get; }

        protected override void OnStart()
        {
            Exception error = null;
            try
            {
                Array.Copy(Segment.Buffer, this.ContentOffset, Buffer, BufferOffset, Length);
                Result.Bytes = Length;
            }
            catch (Exception oops)
            {
                error = oops;
            }
            SetComplete(error);
        }
    }
}
