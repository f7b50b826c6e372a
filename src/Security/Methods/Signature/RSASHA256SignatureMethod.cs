/*
 * RSA signature method with a public constructor and no members of its own.
 */
namespace Security.Methods.Signature
{
    public class RSASHA256SignatureMethod : RSASignatureMethod
	{
		public RSASHA256SignatureMethod () : base ()
		{
		}
	}
}
