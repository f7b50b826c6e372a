/*
 * Sets up a BERSerializer over the types that TicketTypeSet.GetTypes returns.
 */
using Serialization.BER;
using Security.Tickets;

namespace Security.Serialization
{
	public class TicketSerializer : BERSerializer
	{
		public TicketSerializer() : base(new TicketTypeSet().GetTypes()) { }
	}
}
