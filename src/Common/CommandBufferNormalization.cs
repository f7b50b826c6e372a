namespace Common
{
    /// <summary>
    /// How a command buffer treats input bytes of 128 and above.
    /// </summary>
    public enum CommandBufferNormalization
    {
        /// <summary>
        /// Bytes of 128 and above are left out of the line.
        /// </summary>
        IgnoreNonAscii = 0,

        /// <summary>
        /// A byte of 128 or above throws a CommandBufferException.
        /// </summary>
        FailNonAscii,

        /// <summary>
        /// UTF-8 sequences are decoded to characters.
        /// </summary>
        Unicode
    }
}
