/*
 * Marks an ECDSA public key method that also implements IAsymmetricPublicKey; it adds no members.
 */
namespace Security.Methods.Asymmetric
{
    public class ECDSAPublicKey : ECDSAMethod, IAsymmetricPublicKey
	{
		public ECDSAPublicKey () : base ()
		{
		}
	}
}
