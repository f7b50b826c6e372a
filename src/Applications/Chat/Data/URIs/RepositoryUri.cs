/*
 * Concrete UriItem marking its URI as a repository location.
 */
namespace Applications.Chat.Data.URIs
{
	public class RepositoryUri : UriItem
	{
	}
}
