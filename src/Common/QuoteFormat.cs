namespace Common
{
    /// <summary>
    /// The forms in which <see cref="StringExtensions.Quote(string, QuoteFormat)"/> encloses a text.
    /// </summary>
    public enum QuoteFormat
    {
        /// <summary>
        /// Enclosed in single quotes, an embedded single quote doubled: <c>it's</c> gives <c>'it''s'</c>
        /// (the literal form of SQL and of DataView filter expressions).
        /// </summary>
        SingleQuoteEscapeDuplicate,

        /// <summary>
        /// Enclosed in angle brackets as an RFC 822 addr-spec (message identifier): <c>a@b</c> gives <c>&lt;a@b&gt;</c>.
        /// </summary>
        RFC822AddrSpec,
    }
}
