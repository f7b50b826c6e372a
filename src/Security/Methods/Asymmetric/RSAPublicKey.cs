/*
 * RSA public key method, marked with IAsymmetricPublicKey, that adds no members.
 */
namespace Security.Methods.Asymmetric
{
	public class RSAPublicKey : RSAMethod, IAsymmetricPublicKey
	{
        public RSAPublicKey () : base()
		{
		}
	}
}
