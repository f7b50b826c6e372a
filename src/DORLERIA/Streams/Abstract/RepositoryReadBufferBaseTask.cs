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
        protected int ContentOffset { get; }
        protected int Length { get; }

        /// <summary>
        /// Offsets and count are narrowed to int without a range check. Values above int.MaxValue
        /// wrap around when cast.
        /// </summary>
        public RepositoryReadBufferBaseTask(long contentoffset, byte[] buffer, long bufferoffset, long count)
        {
            Buffer = buffer;
            BufferOffset = (int) bufferoffset;
            ContentOffset = (int) contentoffset;
            Length = (int) count;
        }
    }
}
