namespace Security.Interfaces.Principals
{
	/// <summary>
	/// Signs with the principal's key.
	/// </summary>
	public interface IPrincipalSigner
	{
		string KeyID { get; }

		byte[] CalculateDSASignature(byte[] m);

		bool VerifyDSASignature(byte[] m, byte[] signature);
	}
}
