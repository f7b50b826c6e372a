using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	/// <summary>
	/// CUBE method RETAIN: retention of content by policies.
	/// </summary>
	internal class CUBE_RETAIN : WebCubeTask<RetentionRequest, RetentionResponse>
	{
		// --

		public CUBE_RETAIN (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			base.OnBegin ();

			APIResult = CUBEFunctionDriver.Retain (this, APIRequest);

			return true;
		}
	}
}
