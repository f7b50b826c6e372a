namespace Security.Interfaces.Algorithms
{
	/// <summary>
	/// A GHASH accumulator over content blocks; Value is the running hash.
	/// </summary>
	public interface IGHASHChild
	{
		byte[] Value { get; }

		void Write(byte[] data);

		void Write(byte[] data, int offset, int count);

		/// <summary>
		/// Adds the content hashed by another accumulator of the same root.
		/// </summary>
		void Write(IGHASHChild child);
	}
}
