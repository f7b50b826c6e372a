using System;
using System.Linq;

using Common;

using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	/// <summary>
	/// CUBE method OPTIONS: the basic configuration of the host, the methods of its web API (in
	/// the Allow header) and the services it offers.
	/// </summary>
	internal class CUBE_OPTIONS : WebTask
	{
		// --

		public CUBE_OPTIONS (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			Response.StatusCode = 200;
			Response.AddHeader ("Allow", Enum.GetNames (typeof (API.CUBE_METHOD)).ToSeparatorList (", "));

			var  services = Dispatcher.Services;
			if (services != null && services.Length > 0)
			{
				Response.AddHeader ("X-CUBE-Services", services.ToSeparatorList (", "));
			}

			return true;
		}
	}
}
