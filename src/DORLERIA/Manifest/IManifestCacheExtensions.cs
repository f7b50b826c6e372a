/*
 * Builds two fixed cache paths: search entries under "~" followed by the base32 content key, and
 * contact entries under "@/contacts/" plus the user name.
 */
using DORLERIA.Manifest;
using Common;

namespace DORLERIA.Manifest
{
	public static class IManifestCacheExtensions
	{
		public static System.Threading.Tasks.Task<IManifestEntry> GetSearchEntry(this IManifestCache cache, byte[] contentkey)
		{
			return cache.GetEntry(new string[] { "~", contentkey.ToBase32() });
		}

		public static System.Threading.Tasks.Task<IManifestEntry> GetContactEntry(this IManifestCache cache, string username)
		{
			return cache.GetEntry(Common.PathBuilder.Parse("@/contacts/" + username));
		}
	}
}
