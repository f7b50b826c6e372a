/*
 * Names the content key to fetch in a get request.
 */
using Serialization.OBTANOR;

namespace DRATAVEL.Data
{
	public class GetParameters
	{
		public byte[] ContentKey;

		public GetParameters() { }
	}
}
