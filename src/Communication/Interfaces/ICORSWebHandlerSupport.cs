namespace Communication.Interfaces
{
	/// <summary>
	/// Adds the CORS headers a cross-origin request from the server's own host needs to its response.
	/// </summary>
	public interface ICORSWebHandlerSupport
	{
		void SetCORSResponseHeaders(object session, object context);
	}
}
