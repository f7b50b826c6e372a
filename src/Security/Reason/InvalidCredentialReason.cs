/*
 * Security reason tagged for BER protocol serialization with the InvalidCredentialReason
 * identifier; it has no members.
 */
using Security.Serialization;

namespace Security.Reason
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.InvalidCredentialReason)]
	public class InvalidCredentialReason : SecurityReason
	{
	}
}
