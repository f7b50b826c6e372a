using Common;

namespace Communication.Interfaces
{
	/// <summary>
	/// What a request's User-Agent says about the client.
	/// </summary>
	[ObjectFactory]
	public interface IUserAgentQualifier
	{
	}
}
