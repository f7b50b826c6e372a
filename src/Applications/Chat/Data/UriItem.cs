/*
 * Abstract base for URI entries held in UriCollection, such as RepositoryUri.
 */
using QUASADEX.Commands;

namespace Applications.Chat.Data
{
	public abstract class UriItem
	{
		public string URI;
	}
}
