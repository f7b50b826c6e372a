using System.Web;

namespace Communication.Interfaces
{
	/// <summary>
	/// One call of an <see cref="IWebHandlerCall"/>.
	/// </summary>
	public interface IHttpCallContext
	{
		int ID { get; }

		HttpContextBase Context { get; }

		IWebBrowserSession Session { get; }

		HttpVirtualPath LogicalPath { get; }

		/// <summary>
		/// Ends the call; only the first call counts.
		/// </summary>
		void SetCompleted();
	}
}
