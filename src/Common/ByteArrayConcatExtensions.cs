namespace Common {
    /// <summary>
    /// Joins byte arrays.
    /// </summary>
    public static class ByteArrayConcatExtensions {
        /// <summary>
        /// A new array holding the buffer followed by each of the others in turn; null arrays add nothing.
        /// </summary>
        public static byte[] Concat(this byte[] buffer, params byte[][] others) {
            int length = buffer?.Length ?? 0;
            foreach (var other in others) {
                length += other?.Length ?? 0;
            }
            var result = new byte[length];
            int offset = 0;
            if (buffer != null) {
                System.Array.Copy(buffer, 0, result, 0, buffer.Length);
                offset = buffer.Length;
            }
            foreach (var other in others) {
                if (other != null) {
                    System.Array.Copy(other, 0, result, offset, other.Length);
                    offset += other.Length;
                }
            }
            return result;
        }
    }
}
