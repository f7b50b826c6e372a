namespace Common {
    /// <summary>The extension form of <see cref="Base32Encoding"/>.</summary>
    public static class Base32EncodingExtensions {
        /// <summary>Base32 text of the buffer, as <see cref="Base32Encoding.GetString"/> gives it.</summary>
        public static string ToBase32(this byte[] buffer) {
            return Base32Encoding.GetString(buffer);
        }
    }
}
