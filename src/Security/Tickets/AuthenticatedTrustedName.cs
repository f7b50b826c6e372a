using Security.Serialization;

namespace Security.Tickets
{
    /// <summary>
    /// Name type with its own serialization identifier. It has no members of its own.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.AuthenticatedTrustedName)]
    public class AuthenticatedTrustedName : AuthenticatedName
	{
        /// <summary>
        /// Default constructor for an authenticated trusted name.
        /// </summary>
        public AuthenticatedTrustedName() : base()
		{
		}
	}
}
