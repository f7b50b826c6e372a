/*
 * Abstract base with the descriptive fields that dashboard entries share: location, timestamps,
 * file and display names, author, kind, icon, logo and content URIs.
 */
using System;

namespace Applications.Chat.Data.Abstract
{
	public abstract class DashboardBucket
	{
		public string URI;
		public DateTime FirstSeen;
		public DateTime LastAccess;
		public DateTime PublicationDate;
		public string FileName;
		public string DisplayName;
		public string Description;
		public string ContentSummary;
		public string Author;
		public string Kind;
		public string IconRID;
		public string LogoURI;
		public string MainContentURI;
		public string ManifestKind;

		public DashboardBucket()
		{
		}
	}
}
