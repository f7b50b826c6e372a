/*
 * Security reason with no members and, unlike its siblings, no BER protocol serialization
 * attribute.
 */
using Security.Serialization;

namespace Security.Reason
{
    public class UnspecifiedReason : SecurityReason
	{
	}
}
