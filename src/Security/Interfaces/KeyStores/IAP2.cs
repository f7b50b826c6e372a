namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// The challenge and response computations of the authentication protocol.
	/// </summary>
	public interface IAP2
	{
		byte[] CreateChallenge(Key R1, Key C, byte[] data, Key R2);

		bool VerifyChallenge(Key R1, Key R2, Key C, byte[] data, byte[] s2);

		byte[] CreateResponse(Key R1, Key R2, Key C, byte[] data, byte[] s2);

		bool VerifyResponse(Key R1, Key R2, Key C, byte[] data, byte[] S2, byte[] S3);
	}
}
