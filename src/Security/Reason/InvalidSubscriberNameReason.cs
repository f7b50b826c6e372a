/*
 * Security reason tagged for BER protocol serialization with the InvalidSubscriberNameReason
 * identifier; it has no members.
 */
using Security.Serialization;

namespace Security.Reason
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.InvalidSubscriberNameReason)]
	public class InvalidSubscriberNameReason : SecurityReason
	{
	}
}
