/*
 * P-256 private key method, marked with IAsymmetricPrivateKey, that adds no members.
 */
namespace Security.Methods.Asymmetric
{
    public class P256PrivateKey : P256Method, IAsymmetricPrivateKey
	{
		public P256PrivateKey () : base ()
		{
		}
	}
}
