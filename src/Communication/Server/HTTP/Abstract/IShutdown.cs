namespace Communication.Server.HTTP.Abstract
{
	/// <summary>
	/// Marks a state in which the context is shutting down.
	/// </summary>
	public interface IShutdown
	{
	}
}
