/*
 * Builds the byte sequence that a ticket signature covers: the unique value, then the realm as a
 * string, then each authenticated name serialized in enumeration order. Signer and validator both
 * derive from this class, so both use identical bytes.
 */
using Common;
using Security.Interfaces;
using System;
using System.IO;
using System.Linq;

namespace Security.Tickets
{
    public abstract class TicketOperation
    {
        protected byte[] GetToBeSigned(ITicket ticket)
        {
            // A missing unique or realm throws ArgumentException before anything is written.
            var uid = 
                ticket.Unique??
                throw new ArgumentException("Error E2043-09: ticket is missing unique element.");

            var realm = 
                ticket.Realm??
                throw new ArgumentException("Error E2043-10: ticket is missing realm element.");

            var m = new MemoryStream();
            var ts = new Serialization.TicketSerializer();

            m.Write(ticket.Unique);
            m.WriteString(ticket.Realm);

            foreach (var n in ticket.AuthenticatedNames)
            {
                m.Write(ts.Serialize(n));
            }

            return m.ToArray();
        }
    }
}
