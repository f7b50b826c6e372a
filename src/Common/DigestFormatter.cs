namespace Common {
    /// <summary>
    /// Short text forms of digests and keys for logs, names and display columns: the leading
    /// characters of the Base32 text (<see cref="Base32Encoding"/>), 20 or 7 of them. A key's
    /// short form is thus the start of its <c>ToBase32()</c> text, and the short form of that text
    /// is the same string.
    /// </summary>
    public static class DigestFormatter {
        /// <summary>The first 20 Base32 characters (100 bits); null gives null.</summary>
        public static string To20String(this byte[] digest) => Shorten(null == digest ? null : Base32Encoding.GetString(digest), 20);

        /// <summary>The first 7 Base32 characters; null gives null.</summary>
        public static string To7String(this byte[] digest) => Shorten(null == digest ? null : Base32Encoding.GetString(digest), 7);

        /// <summary>The first 20 characters of an already encoded key; null gives null.</summary>
        public static string To20String(this string encoded) => Shorten(encoded, 20);

        /// <summary>The first 7 characters of an already encoded key; null gives null.</summary>
        public static string To7String(this string encoded) => Shorten(encoded, 7);

        private static string Shorten(string text, int length) {
            return null == text || text.Length <= length ? text : text.Substring(0, length);
        }
    }
}
