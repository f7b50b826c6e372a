/*
 * Fills a range of the caller's buffer with zero bytes instead of reading any stored data. It
 * always passes 0 as the content offset, and any failure from Array.Clear goes to SetComplete.
 */
using System;

using DORLERIA.Streams.Abstract;

namespace DORLERIA.Streams.IO.Read
{
    internal class RepositoryReadZeroTask : RepositoryReadBufferBaseTask
    {
        public RepositoryReadZeroTask(byte[] buffer, long bufferoffset, long count)
            : base(0, buffer, bufferoffset, count)
        {
        }

        protected override void OnStart()
        {
            Exception error = null;
            try
            {
                Array.Clear(Buffer, BufferOffset, Length);
            }
            catch (Exception oops)
            {
                error = oops;
            }
            SetComplete(error);
        }
    }
}
