namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// Marks a state in which the response may be sent.
	/// </summary>
	public interface ICanSend
	{
	}
}
