/*
 * Credential method for passwords, tagged for BER protocol serialization with the PasswordMethod
 * identifier.
 */
using Security.Serialization;

namespace Security.Methods
{
    [BERProtocolSerialization(SecuritySerializationIdentifier.PasswordMethod)]
    public class PasswordMethod : CredentialMethod
	{
		public PasswordMethod () : base ()
		{
		}
	}
}
