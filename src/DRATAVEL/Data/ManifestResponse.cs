/*
 * Returns an integer disposition plus content bytes tagged with a content type.
 */
namespace DRATAVEL.Data
{
	public class ManifestResponse
	{
		public int Disposition;
		public string ContentType;
		public byte[] Content;

		public ManifestResponse()
		{ }
	}
}
