using Communication.Server.DAV;

namespace Communication.Interfaces
{
	/// <summary>
	/// Picks the action for a request's method.
	/// </summary>
	public interface IDAVActionSelector
	{
		IDAVAction SelectAction(DAVContext davc);
	}
}
