using System;
using Common;

namespace DORLERIA.Streams.Abstract
{
    /// <summary>
    /// Reads a buffered section of a content-stream. Returns the number of bytes read into the buffer.
    /// </summary>
    internal abstract class RepositoryReadBufferBaseTask : RepositoryReadTask
    {
        protected byte[] Buffer { get; }
        protected int BufferOffset { get; }
        protected long ContentOffset { get; }
        protected int Length { get; }

        /// <summary>
        /// The buffer offset and count are narrowed to int without a range check; the content
        /// offset stays long, so a section beyond 2 GiB is read at its own position.
        /// </summary>
        public RepositoryReadBufferBaseTask(long contentoffset, byte[] buffer, long bufferoffset, long count)
        {
            Buffer = buffer;
            BufferOffset = (int) bufferoffset;
            ContentOffset = contentoffset;
            Length = (int) count;
        }
    }
}
