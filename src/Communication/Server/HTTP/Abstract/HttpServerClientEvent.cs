namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// What a context reports to its client's throttle.
	/// </summary>
	public enum HttpServerClientEvent
	{
		Created,
		ExecuteRun,
		ExecuteCompleted,
		Closed,
	}
}
