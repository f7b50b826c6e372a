/*
 * Sealed authenticated name tagged for BER protocol serialization with the AnonymousName
 * identifier; it adds no members.
 */
using Security.Serialization;

namespace Security.Tickets
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.AnonymousName)]
    public sealed class AnonymousName : AuthenticatedName
	{
        /// <summary>
        /// Constructor.
        /// </summary>
        public AnonymousName() : base()
		{
		}
	}
}
