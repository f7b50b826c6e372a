namespace Security.Protection.Streams
{
    /// <summary>
    /// A cipher key stream: its IV opens it again, and Transform enciphers (or deciphers) data at Position.
    /// </summary>
    public interface IKeyStream
    {
        byte[] IV { get; }

        int BlockSize { get; }

        /// <summary>
        /// Byte position in the key stream.
        /// </summary>
        long Position { get; set; }

        /// <summary>
        /// Combines count bytes with the key stream at Position, in place, and advances Position.
        /// </summary>
        void Transform(byte[] buffer, int offset, int count);

        /// <summary>
        /// The key block that masks the authentication tag of content of the given length: the block of the
        /// key stream that follows the content.
        /// </summary>
        byte[] GetTagKey(long contentlength);
    }
}
