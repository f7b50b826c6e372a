using System.IO;
using System.Security.Cryptography;

namespace Security.Streams
{
	/// <summary>
	/// Write stream that computes the SHA256 digest over the data of a stream.
	/// </summary>
	public class SHA256DigestWriteStream : DigestWriteStream
	{
		/// <summary>
		/// Each instance creates its own SHA-256 hasher, and the destination defaults to null.
		/// </summary>
		public SHA256DigestWriteStream(Stream destination = null) : base(destination, SHA256.Create()) { }
	}
}
