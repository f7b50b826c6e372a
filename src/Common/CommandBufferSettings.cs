namespace Common
{
    /// <summary>
    /// Settings controlling how a command buffer splits and normalizes its input.
    /// </summary>
    public class CommandBufferSettings
    {
        /// <summary>
        /// A carriage return alone ends a line.
        /// </summary>
        public bool CROnly { get; set; }

        /// <summary>
        /// The escape character clears the current line.
        /// </summary>
        public bool EscapeClears { get; set; }

        /// <summary>
        /// The handling of non ASCII input.
        /// </summary>
        public CommandBufferNormalization Normalization { get; set; }
    }
}
