namespace Security.Interfaces.Algorithms
{
	/// <summary>
	/// The root GHASH of a protected message: authenticated data, content and the final tag.
	/// </summary>
	public interface IGHASH : IGHASHChild
	{
		IGHASHChild CreateChild();

		void WriteAuthenticationData(byte[] data);

		/// <summary>
		/// Completes the hash with the lengths block and returns the tag, masked with ktag.
		/// </summary>
		byte[] ComputeTag(byte[] ktag);
	}
}
