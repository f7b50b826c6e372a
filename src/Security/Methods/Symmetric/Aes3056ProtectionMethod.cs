/*
 * Symmetric protection method tagged for BER protocol serialization with the
 * Aes3056ProtectionMethod identifier; it adds no members.
 */
using Security.Serialization;

namespace Security.Methods.Symmetric
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.Aes3056ProtectionMethod)]
    public class Aes3056ProtectionMethod : SymmetricProtectionMethod
	{
        public Aes3056ProtectionMethod() : base()
		{
		}
	}
}
