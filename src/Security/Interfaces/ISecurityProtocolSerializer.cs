namespace Security.Interfaces
{
	/// <summary>
	/// Turns protocol messages into bytes and back.
	/// </summary>
	public interface ISecurityProtocolSerializer
	{
		byte[] Serialize(object message);

		object Deserialize(byte[] data);
	}
}
