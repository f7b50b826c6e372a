namespace Common.Tokenization
{
    /// <summary>
    /// Options of a <see cref="TokenReader"/>.
    /// </summary>
    public class TokenReaderSettings
    {
        /// <summary>
        /// Leaves whitespace and line breaks out of the result (not inside quotes and comments).
        /// They still end URLs and single-line comments. True by default.
        /// </summary>
        public bool OmitWhitespace { get; set; } = true;
    }
}
