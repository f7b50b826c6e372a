namespace DORLERIA.Streams
{
    // the stream-key represents a file
    public abstract class StreamKey
    {
        /// <summary>
        /// The digest that identifies the stream's content.
        /// </summary>
        public abstract byte[] Digest { get;}
    }
}
