/*
 * Information gathered about one URI: site, base and publication addresses, title, description,
 * image and icon, plus free-form elements and notification indications.
 */
using System.Collections.Generic;

namespace Applications.Chat.Data
{
	public class UriInfoResult
	{
		public string URI;
		public string SiteName;
		public string SiteURI;
		public string BaseURI;
		public string Title;
		public string Description;
		public string ImageURI;
		public string PublicationURI;
		public string IconRID;
		public string ManifestKind;

		public List<object> Elements;
		public List<NotificationIndication> Infos;
	}
}
