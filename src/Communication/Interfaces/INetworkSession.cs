namespace Communication.Interfaces
{
	/// <summary>
	/// Marks sessions of a network server.
	/// </summary>
	public interface INetworkSession
	{
	}
}
