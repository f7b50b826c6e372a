/*
 * Pairs a head request that names a content key with a response reporting whether that content
 * exists.
 */
using Serialization.OBTANOR;

namespace DRATAVEL.Data
{
	public class HeadParameters
	{
		public byte[] ContentKey;

		public HeadParameters() { }
	}

	public class HeadResponse
	{
		public bool Exists = false;

		public HeadResponse() { }
	}
}
