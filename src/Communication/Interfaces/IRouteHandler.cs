namespace Communication.Interfaces
{
	/// <summary>
	/// Picks the handler for one request.
	/// </summary>
	public interface IRouteHandler
	{
		object GetHttpHandler(RequestContext requestContext);
	}
}
