/*
 * Security reason tagged for BER protocol serialization with the ActivationCodeRequiredReason
 * identifier; it has no members.
 */
using Security.Serialization;

namespace Security.Reason
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.ActivationCodeRequiredReason)]
	public class ActivationCodeRequiredReason : SecurityReason
	{
	}
}
