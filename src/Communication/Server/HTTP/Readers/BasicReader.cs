/*
 * Passes a body of known length to a byte callback, consuming no more than is still owed so that
 * bytes after the body stay in the buffer; a zero length counts as complete at once.
 */
using System;
using Communication.Server.HTTP.Implementation;

namespace Communication.Server.HTTP.Readers
{
    public class BasicReader : HttpContentReader
    {
        private int _contentlength;
        private int _remaining;

        /// <summary>
        /// Completion is a simple countdown, with no check on what follows the body.
        /// </summary>
        public override bool IsCompleted => _remaining <= 0;

        public Action<byte[], int, int> ProcessBytes { get; set; }

        public BasicReader(HttpLocalRequest request)
        {
            _remaining = _contentlength = request.ContentLength;
            ProcessBytes = (buffer, offset, bytes) => request.ProcessContent(buffer, offset, bytes);
        }

        public BasicReader(int bytes, Action<byte[], int, int> process)
        {
            _remaining = _contentlength = bytes;
            ProcessBytes = process;
        }

        public override void ProcessData(byte[] buffer, ref int offset, int bytes)
        {
            // This caps the slice. For example, with 5 bytes remaining and 12 offered, only 5 are
            // passed on, offset moves by 5 and the reader completes.
            bytes = Math.Min(bytes, _remaining);
            ProcessBytes(buffer, offset, bytes);
            offset = offset + bytes;
            _remaining -= bytes;
        }
    }
}
