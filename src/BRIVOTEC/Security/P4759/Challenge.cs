using System;

namespace BRIVOTEC.Security.P4759
{
    /// <summary>
    /// The host's signed challenge: its nonce and a hash binding both nonces.
    /// </summary>
    public class Challenge
    {
        public int Version;
        public DateTime Timestamp;
        public byte[] Nonce;
        public byte[] Verify;
    }
}
