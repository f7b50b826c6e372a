namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Password activation and password login verification.
	/// </summary>
	public interface IPasswordStore
	{
		void BeginPasswordActivation(byte[] ph1, Key c, Key seph, out byte[] r, out byte[] s);

		Key DecryptPasswordActivation(Key c, Key seph, byte[] c1, byte[] c2);

		void ContinuePasswordActivation(byte[] ph1, Key c, Key seph, string ac, out byte[] r);

		bool VerifyPasswordActivation(Key c, Key key, Key seph, string ac, byte[] ver);

		Key Decrypt(Key key, byte[] c1, byte[] c2);

		void CreatePasswordVerifier(byte[] ph1, Key c, Key seph, out byte[] r, out byte[] s);

		bool VerifyPasswordLogin(Key c, Key key, byte[] r, byte[] s);

		Key ComputePasswordVerificationKey(Key c, byte[] ph1);
	}
}
