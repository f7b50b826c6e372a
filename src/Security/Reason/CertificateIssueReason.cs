/*
 * Security reason tagged for BER protocol serialization with the CertificateIssueReason
 * identifier; it has no members.
 */
using Security.Serialization;

namespace Security.Reason
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.CertificateIssueReason)]
	public class CertificateIssueReason : SecurityReason
	{
	}
}
