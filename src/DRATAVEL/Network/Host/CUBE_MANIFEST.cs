using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	/// <summary>
	/// CUBE method MANIFEST: a manifest service request (groups, access control, vouchers, publisher).
	/// </summary>
	internal class CUBE_MANIFEST : WebCubeTask<ManifestRequest, ManifestResponse>
	{
		// --

		public CUBE_MANIFEST (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			base.OnBegin ();

			APIResult = CUBEFunctionDriver.Manifest (this, APIRequest);

			return true;
		}
	}
}
