/*
 * RSA signature method with a public constructor and no members of its own.
 */
namespace Security.Methods.Signature
{
    public class RSASHA1SignatureMethod : RSASignatureMethod
	{
		public RSASHA1SignatureMethod () : base ()
		{
		}
	}
}
