using System.Threading.Tasks;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Publisher
{
	/// <summary>
	/// Publisher service of a CUBE host (manifest content type cube/people-4981): accepts the
	/// publisher requests sent to the host.
	/// </summary>
	public interface ICUBE4981PublisherService
	{
		Task<PublisherResponse> Accept (IFunctionCallContext fcc, PublisherRequest request);
	}
}
