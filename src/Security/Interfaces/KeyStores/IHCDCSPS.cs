namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Signatures made with a secret and a signer key together.
	/// </summary>
	public interface IHCDCSPS
	{
		void CalculateSignature(Key secret, Key signer, byte[] m, out byte[] rout, out byte[] sout);

		bool VerifySignature(Key secret, Key signer, byte[] m, byte[] rin, byte[] sin);
	}
}
