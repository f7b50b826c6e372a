namespace DORLERIA.Repositories.Data {

    /// <summary>Describes a stream associated with a retention policy.</summary>
    public class RetentionStreamInfo {
        /// <summary>
        /// The array is compared by reference unless a ByteArrayComparer is used.
        /// </summary>
        public byte[] StreamKey;
        public long FileSize;
        public bool IsMetadata;
    }
}
