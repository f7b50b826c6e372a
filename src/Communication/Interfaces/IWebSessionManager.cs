using Security;

namespace Communication.Interfaces
{
	/// <summary>
	/// Keeps the browser sessions of a server and stores their items.
	/// </summary>
	public interface IWebSessionManager
	{
		bool IsShutdownInProgress { get; }

		/// <summary>
		/// A new anonymous session for the request <paramref name="context"/>.
		/// </summary>
		IWebBrowserSession CreateAnonymous(object context);

		/// <summary>
		/// The session of an identifier (from the cache or the store), or null.
		/// </summary>
		IWebBrowserSession Lookup(string id);

		ISecurityPrincipal GetClientIdentity(object argument);

		void Persist(IWebBrowserSession session);

		void PersistItem(IWebBrowserSession session, string key, object value);

		object LoadItem(IWebBrowserSession session, string key);
	}
}
