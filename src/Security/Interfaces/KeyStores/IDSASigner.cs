namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// DSA-style signatures (r, s) over a message.
	/// </summary>
	public interface IDSASigner
	{
		void DSASign(byte[] m, Key key, out byte[] rout, out byte[] sout);

		bool DSAVerify(byte[] m, Key key, byte[] rin, byte[] sin);
	}
}
