namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// Implicit (ECIC) certificate operations: request, issue, receive and accept a certificate,
	/// load the public key it certifies, and verify signatures.
	/// </summary>
	public interface IECIC
	{
		Key LoadCertificate(Key issuer, byte[] gamma, byte[] data);

		void BeginCertificate(Key cckey, out Key gamma, out Key k);

		byte[] IssueCertificate(byte[] data, Key k, Key cakey);

		Key ReceiveCertificate(byte[] data, Key cckey, byte[] s);

		byte[] AcceptCertificate(byte[] data, Key key);

		bool VerifySignature(byte[] data, Key key, byte[] signature);
	}
}
