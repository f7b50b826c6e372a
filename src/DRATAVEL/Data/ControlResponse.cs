/*
 * Returns control output as raw bytes tagged with a content type.
 */
namespace DRATAVEL.Data
{
	public class ControlResponse
	{
		public string ContentType;
		public byte[] Content;

		public ControlResponse()
		{ }
	}
}
