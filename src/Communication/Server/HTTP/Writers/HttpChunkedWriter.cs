using System.Web;
using System.Text;

namespace Communication.Server.HTTP.Writers
{
    using Common;

    /// <summary>
    ///  Implements chunked HTTP protocol body transfer.
    /// </summary>
    public class HttpChunkedWriter
    {
        /// <summary>
        ///  Specifies the fall-back content length if the HTTP transfer is aborted.
        /// </summary>
        /// <remarks>
        ///  The HTTP specifications requires the specification of a non-chunked content
        ///  length to emit an error message if the transfer does not complete. It is
        ///  an implementation decision whether to sent non or a wrong content last.
        /// </remarks>
        protected long? ContentLength { get; private set; }

        /// <summary>
        /// Upper bound for the bytes carried by one chunk, since each read fills at most this
        /// buffer.
        /// </summary>
        public int ChunkSize = 16 * 1024;

        public HttpChunkedWriter() { }

        /// <summary>
        ///  Designates the content lenth to expect if the HTTP transfer is aborted.
        /// </summary>
        /// <param name="argument">content length or <c>null</c> if not stated</param>
        /// <remarks>
        ///  This method overrides any previous setting. The HTTP specification requires 
        ///  the precise length to be stated, but implementations are free to state a 
        ///  wrong length or none at all. 
        /// </remarks>
        public HttpChunkedWriter WithContentLength(long? argument)
        {
            ContentLength = argument;
            return this;
        }

        public void Transfer(HttpResponseBase response, System.IO.Stream content)
        {
            var output = response.OutputStream;
            // Set before any body byte is written, because headers cannot change once output has
            // been flushed.
            response.AddHeader("Transfer-Encoding", "chunked");

            var buffer = new byte[ChunkSize];
            byte[] header;

            int nread;
            // The body runs before nread is tested, so the final zero-byte read emits "0\r\n\r\n",
            // the terminating empty chunk.
            do
            {
                nread = content.Read(buffer, 0, buffer.Length);
                // Chunk length in hexadecimal without leading zeros; a full 16384-byte chunk gets
                // the header "4000".
                header = (nread.ToString("X") + "\r\n").ToUTF8();
                output.Write(header);
                output.Write(buffer, 0, nread);
                output.Write("\r\n".ToUTF8());
            }
            while (0 < nread);
        }
    }
}
