namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// Marks a state in which the context should be reading from the connection.
	/// </summary>
	public interface IShouldReceive
	{
	}
}
