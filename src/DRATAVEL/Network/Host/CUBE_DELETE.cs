/*
 * Runs the base OnBegin first, then passes APIRequest to CUBEFunctionDriver.Delete and stores the
 * result as APIResult.
 */
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	internal class CUBE_DELETE : WebCubeTask<DeleteRequest, DeleteResponse>
	{
		// --

		public CUBE_DELETE (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			base.OnBegin ();

			APIResult = CUBEFunctionDriver.Delete (this, APIRequest);

			return true;
		}
	}
}
