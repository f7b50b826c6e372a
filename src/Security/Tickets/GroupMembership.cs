using Security.Serialization;

namespace Security.Tickets
{
    /// <summary>
    /// Modelled as an AuthenticatedName with its own serialization identifier. It has no members.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.GroupMembership)]
    public class GroupMembership : AuthenticatedName
	{
        /// <summary>
        /// Default constructor for a GroupMembership.
        /// </summary>
		public GroupMembership () : base ()
		{
		}
	}
}
