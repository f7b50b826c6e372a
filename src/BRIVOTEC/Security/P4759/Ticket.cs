using System;

namespace BRIVOTEC.Security.P4759
{
    /// <summary>
    /// The host's last message: its secret, a new access ticket (none when one was revalidated)
    /// and the access token with its time to live in seconds.
    /// </summary>
    public class Ticket
    {
        public int Version;
        public DateTime Timestamp;
        public byte[] Secret;
        public byte[] AccessTicket;
        public byte[] AccessToken;
        public int TokenTTL;
    }
}
