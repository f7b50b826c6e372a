using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	/// <summary>
	/// CUBE method PULL: the replication records of the host between two times, read from its
	/// database for the puller (who needs full access).
	/// </summary>
	internal class CUBE_PULL : WebCubeTask<PullParameters, PullResult>
	{
		// --

		public CUBE_PULL (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			base.OnBegin ();

			APIResult = CUBEFunctionDriver.Pull (this, APIRequest);

			return true;
		}
	}
}
