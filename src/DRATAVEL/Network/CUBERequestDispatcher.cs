/*
 * Routes a decoded CUBE request to the matching CUBEFunctionDriver operation by its runtime type,
 * passing the call context through unchanged and returning that operation's result as an object.
 */
using System;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network
{
	public static class CUBERequestDispatcher
	{
		public static object Dispatch(IFunctionCallContext FCC, object request)
		{
			switch (request)
			{
			case AttachRequest ar:
				return CUBEFunctionDriver.Attach(FCC, ar);
			case QueryRequest qr:
				return CUBEFunctionDriver.Query(FCC, qr);
			case ManifestRequest mr:
				return CUBEFunctionDriver.Manifest(FCC, mr);
			case RetentionRequest rr:
				return CUBEFunctionDriver.Retain(FCC, rr);
			case StatusRequest sr:
				return CUBEFunctionDriver.Status(FCC, sr);
			case SubscribeRequest ur:
				return CUBEFunctionDriver.Subscribe(FCC, ur);
			default:
				// Any other type ends here, and so does null, because a null request matches no
				// type pattern.
				throw new NotSupportedException("E4551-10: CUBE request [" + request + "] was not supported.");
			}
		}
	}
}
