namespace Security.Metadata
{
    /// <summary>
    /// Algorithm numbers, given to the object factory attribute of their implementations.
    /// </summary>
    public static class Algorithm
    {
        /// <summary>
        /// AES in counter mode with a GHASH authentication tag.
        /// </summary>
        public const int Protection_AES_GCM = 1;
    }
}
