/*
 * Internal credential method tagged for BER protocol serialization with the CryptokiMethod
 * identifier; it has no members.
 */
using Security.Serialization;

namespace Security.Methods
{
 	[BERProtocolSerialization( SecuritySerializationIdentifier.CryptokiMethod )]
	internal class CryptokiMethod : CredentialMethod
	{
	}
}
