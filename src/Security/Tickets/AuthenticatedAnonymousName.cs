using Security.Serialization;

namespace Security.Tickets
{
    /// <summary>
    /// Name type with its own serialization identifier. It has no members of its own.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.AuthenticatedAnonymousName)]
    public class AuthenticatedAnonymousName : AuthenticatedName
	{
        /// <summary>
        /// A default constructor for an AuthenticatedAnonymousName.
        /// </summary>
        public AuthenticatedAnonymousName() : base()
		{
		}
	}
}
