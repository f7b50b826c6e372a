namespace Communication.Interfaces
{
	/// <summary>
	/// A handler that runs a call and completes it through <see cref="IHttpCallContext.SetCompleted"/>.
	/// </summary>
	public interface IWebHandlerCall : IWebHandler
	{
		void Process(IHttpCallContext call);
	}
}
