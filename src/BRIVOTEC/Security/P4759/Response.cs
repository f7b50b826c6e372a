using System;

namespace BRIVOTEC.Security.P4759
{
    /// <summary>
    /// The client's signed and encrypted answer: the verify hash, its secret and, to revalidate,
    /// an access ticket it already holds.
    /// </summary>
    public class Response
    {
        public int Version;
        public DateTime Timestamp;
        public byte[] Verify;
        public byte[] Secret;
        public byte[] AccessTicket;
    }
}
