using DORLERIA.Publications.Data;

namespace Applications.Chat.Converters
{
	partial class ChatItemGenerator
	{
		/// <summary>
		/// An attachment that names a publication (a PublicationReference) is not copied into the
		/// item: the posting's manifest refers to it.
		/// </summary>
		private void IncludePublicationReference(PublicationReference pubref)
		{
			Trace(false, $"R4814-18: include publication reference {pubref.PublicationIdentifier}.");

			ManifestTemplate.AddReference(pubref);
		}
	}
}
