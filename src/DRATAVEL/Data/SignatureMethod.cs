namespace DRATAVEL.Data
{
	/// <summary>
	/// Encoding of the to-be-signed data of an attachment signature: Default (also Ubiquitous, no signature time) is the plain binary layout; P4689 (also Extended) is DER with the signer key and signature time.
	/// </summary>
	public enum SignatureMethod
	{
		Default = 0,
		Ubiquitous = Default,
		P4689 = 1,
		Extended = P4689,
	}
}
