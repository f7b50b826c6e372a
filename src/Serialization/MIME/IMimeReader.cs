namespace Serialization.MIME
{
    using System.Diagnostics.Contracts;
    using System.IO.Compression;

    using Serialization.MIME.Headers;

    // Implements a low level streaming reader 
    // that returns logical block of content and meta data.

    public interface IMimeReader 
	{
        /// <summary>
        /// The ref counts carry how many bytes were used and written, and final marks the last
        /// input block so buffered data is flushed.
        /// </summary>
        bool Read(
            byte[] ibuffer, int ioffset, ref int icount,
            byte[] obuffer, int ooffset, ref int oocount,
            bool final);
	}
}
