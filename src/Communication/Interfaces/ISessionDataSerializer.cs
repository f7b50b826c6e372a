using Common;

namespace Communication.Interfaces
{
	/// <summary>
	/// Turns session items into stored content (with its content type) and back.
	/// </summary>
	[ObjectFactory]
	public interface ISessionDataSerializer
	{
		void Serialize(object sessionobject, out string contenttype, out byte[] content);

		object Deserialize(string contenttype, byte[] content);
	}
}
