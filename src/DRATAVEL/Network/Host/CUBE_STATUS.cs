using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	/// <summary>
	/// CUBE method STATUS: the host's status items for the caller.
	/// </summary>
	internal class CUBE_STATUS : WebCubeTask<StatusRequest, StatusResponse>
	{
		// --

		public CUBE_STATUS (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			base.OnBegin ();

			APIResult = CUBEFunctionDriver.Status (this, APIRequest);

			return true;
		}
	}
}
