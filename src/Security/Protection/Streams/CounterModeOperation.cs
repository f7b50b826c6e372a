namespace Security.Protection.Streams
{
    /// <summary>
    /// Counter arithmetic of counter mode: a block is one big-endian number.
    /// </summary>
    public static class CounterModeOperation
    {
        /// <summary>
        /// Adds value to the block, carrying from the last byte towards the first; the sum wraps around.
        /// </summary>
        public static void Add(byte[] block, long value)
        {
            ulong add = (ulong)value;
            int carry = 0;
            for (int i = block.Length - 1; i >= 0; i--)
            {
                int sum = block[i] + (int)(add & 0xff) + carry;
                block[i] = (byte)sum;
                carry = sum >> 8;
                add >>= 8;
                if ((add == 0) && (carry == 0))
                {
                    break;
                }
            }
        }
    }
}
