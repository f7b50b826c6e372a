namespace Communication.Server.HTTP.Implementation.Session
{
	/// <summary>
	/// Marks a session state in which entering or leaving raises the session's StateChanged event.
	/// </summary>
	public interface ITriggerStateChanged
	{
	}
}
