/*
 * Symmetric protection method tagged for BER protocol serialization with the
 * AesCbcHmacSha256ProtectionMethod identifier; it adds no members.
 */
using Security.Serialization;

namespace Security.Methods.Symmetric
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.AesCbcHmacSha256ProtectionMethod)]
    public class AesCbcHmacSha256ProtectionMethod : SymmetricProtectionMethod
	{
        public AesCbcHmacSha256ProtectionMethod() : base()
		{
		}
	}
}
