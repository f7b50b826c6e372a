namespace Communication.Server.HTTP.Implementation.Session
{
	/// <summary>
	/// Marks a session state in which a session lives long (it is authenticated).
	/// </summary>
	public interface ILongTermSessionState
	{
	}
}
