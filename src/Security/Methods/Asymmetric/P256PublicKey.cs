/*
 * P-256 public key method, marked with IAsymmetricPublicKey, that adds no members.
 */
namespace Security.Methods.Asymmetric
{
    public class P256PublicKey : P256Method, IAsymmetricPublicKey
	{
        public P256PublicKey () : base()
		{
		}
	}
}
