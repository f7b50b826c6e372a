using System.IO;
using System.Security.Cryptography;

namespace Security.Streams
{
	/// <summary>
	/// Read stream that computes the SHA256 digest over the data of a stream.
	/// </summary>
	public class SHA256DigestReadStream : DigestReadStream
	{
		/// <summary>
		/// Each instance creates its own SHA-256 hasher for the base stream.
		/// </summary>
		public SHA256DigestReadStream(Stream source) : base(source, SHA256.Create()) { }
	}
}
