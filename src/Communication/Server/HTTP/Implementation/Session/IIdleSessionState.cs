namespace Communication.Server.HTTP.Implementation.Session
{
	/// <summary>
	/// Marks a session state in which a session can serve requests.
	/// </summary>
	public interface IIdleSessionState
	{
	}
}
