namespace Communication.Interfaces.HTTP
{
	/// <summary>
	/// Wraps a mapped handler for one request (the argument is the request's context).
	/// </summary>
	public interface IHttpHandlerWrapperFactory
	{
		IHttpHandlerWrapper Create(object handler, object argument);
	}
}
