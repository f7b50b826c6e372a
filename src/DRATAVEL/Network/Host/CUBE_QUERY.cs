using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	/// <summary>
	/// CUBE method QUERY: the attachments of an anchor.
	/// </summary>
	internal class CUBE_QUERY : WebCubeTask<QueryRequest, QueryResponse>
	{
		// --

		public CUBE_QUERY (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			base.OnBegin ();

			APIResult = CUBEFunctionDriver.Query (this, APIRequest);

			return true;
		}
	}
}
