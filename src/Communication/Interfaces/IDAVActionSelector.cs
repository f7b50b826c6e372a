using Communication.Server.DAV;

namespace Communication.Interfaces
{
	/// <summary>
	/// Picks the action for a request's method.
	/// </summary>
	public interface IDAVActionSelector
	{
		/// <summary>
		/// Makes <typeparamref name="T"/> (built with the DAVContext) the action of <paramref name="method"/>.
		/// </summary>
		void RegisterAction<T>(string method);

		IDAVAction SelectAction(DAVContext davc);
	}
}
