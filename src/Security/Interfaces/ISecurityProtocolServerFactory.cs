namespace Security.Interfaces
{
	/// <summary>
	/// Creates the server side of a security protocol for the principal that offers it.
	/// </summary>
	public interface ISecurityProtocolServerFactory
	{
		ISecurityProtocolTerminal CreateServer();
	}
}
