using System.Threading.Tasks;

namespace DRATAVEL.Security
{
	/// <summary>
	/// Supplies the bearer access token a CUBE client sends with its requests.
	/// </summary>
	public interface IAccessTokenFactory
	{
		Task<string> GetToken ();
	}
}
