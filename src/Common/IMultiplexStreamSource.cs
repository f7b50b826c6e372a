namespace Common
{
	/// <summary>
	/// Content shared by several <see cref="MultiplexReadStream"/> readers, each reading at its
	/// own position.
	/// </summary>
	public interface IMultiplexStreamSource
	{
		/// <summary>Registers an opening reader and returns the content length.</summary>
		long RegisterReader(MultiplexReadStream reader);

		/// <summary>Unregisters a reader that was closed.</summary>
		void UnRegisterReader(MultiplexReadStream reader);

		/// <summary>Reads at most count bytes from position; 0 at the end of the content.</summary>
		int ReadAcquiredStream(long position, byte[] buffer, int offset, int count);
	}
}
