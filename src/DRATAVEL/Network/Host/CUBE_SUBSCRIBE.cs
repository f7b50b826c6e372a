using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	/// <summary>
	/// CUBE method SUBSCRIBE: notifications of attachments to anchors.
	/// </summary>
	internal class CUBE_SUBSCRIBE : WebCubeTask<SubscribeRequest, SubscribeResponse>
	{
		// --

		public CUBE_SUBSCRIBE (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			base.OnBegin ();

			APIResult = CUBEFunctionDriver.Subscribe (this, APIRequest);

			return true;
		}
	}
}
