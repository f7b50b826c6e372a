/*
 * Turns a publication manifest's repository strings into chat data: either a UriCollection of
 * RepositoryUri items or a RepositoryList of the plain strings. Both methods return null rather
 * than an empty object when Repositories is null or empty, so callers must handle null.
 */
namespace Applications.Chat.Converters;

using System.Linq;

using DORLERIA;


static class ManifestConverter
{
	public static Applications.Chat.Data.UriCollection GetRepositoryURICollection(this IPublicationManifest manifest)
	{
		Applications.Chat.Data.UriCollection result;
		// Only Repositories is checked for null; a null manifest throws here.
		if (manifest.Repositories != null && manifest.Repositories.Any<string>())
		{
			// Cast upcasts each RepositoryUri so the items list is typed as UriItem; item order
			// follows Repositories.
			result = new Applications.Chat.Data.UriCollection
			{
				Items = manifest.Repositories.Select((string e) => new Applications.Chat.Data.URIs.RepositoryUri
				{
					URI = e
				}).Cast<Applications.Chat.Data.UriItem>().ToList<Applications.Chat.Data.UriItem>()
			};
		}
		else
		{
			result = null;
		}
		return result;
	}

	public static Applications.Chat.Data.RepositoryList? GetRepositoryList(this IPublicationManifest manifest)
	{
		Applications.Chat.Data.RepositoryList? result;
		if (manifest.Repositories != null && manifest.Repositories.Any<string>())
		{
			result = new Applications.Chat.Data.RepositoryList
			{
				Locations = manifest.Repositories.ToList<string>()
			};
		}
		else
		{
			result = null;
		}
		return result;
	}
}
