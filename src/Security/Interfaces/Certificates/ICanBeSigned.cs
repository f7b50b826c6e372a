namespace Security.Interfaces.Certificates
{
	/// <summary>
	/// Content to be signed, with the signature algorithm to sign it with.
	/// </summary>
	public interface ICanBeSigned
	{
		byte[] Content { get; }

		Methods.SignatureMethod SignatureAlgorithm { get; }
	}
}
