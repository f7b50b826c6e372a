using Security.Serialization;

namespace Security.Methods.Symmetric
{
    /// <summary>
    /// Symmetric protection method AES.
    /// </summary>
    [BERProtocolSerialization(SecuritySerializationIdentifier.AesGcmProtectionMethod)]
    public class AesGcmProtectionMethod : SymmetricProtectionMethod
	{
        /// <summary>
        /// Constructor.
        /// </summary>
        public AesGcmProtectionMethod() : base()
		{
		}
	}
}
