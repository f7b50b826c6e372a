/*
 * Reports a publication's identifier, disposition string and error message.
 */
namespace DRATAVEL.Data
{
	public class PublisherResponse
	{
		public string PublicationIdentifier;
		public string Disposition;
		public string ErrorMessage;

		public PublisherResponse()
		{ }
	}
}
