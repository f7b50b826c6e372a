using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;

using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Host
{
	// --

	/// <summary>
	/// CUBE method PUT (or a plain POST): the request body is the content; the retention to apply
	/// comes as "r" parameters ("action:policy"). The answer is the content key in Base32.
	/// </summary>
	internal class CUBE_PUT : WebTask
	{
		// --

		public CUBE_PUT (WebCallContext  cc) : base (cc)
		{
		}  // method

		// --

		protected override bool  OnBegin ()
		{
			var  p = new PutParameters { Retention = GetRetention () };

			Work (p)
				.ContinueWith (t => SetComplete (t.Exception));

			return false;
		}

		private async Task  Work (PutParameters  p)
		{
			var  pr = await CUBEFunctionDriver.Put (this, Request.InputStream, p);

			Trace (this.ShowVerbose, "M4365-24: CUBE method PUT " + pr.ContentKey.To20String () + " length " + pr.ContentLength + ".");

			Response.StatusCode = 200;
			Response.ContentType = "text/plain";

			var  bytes = System.Text.Encoding.ASCII.GetBytes (pr.ContentKey.ToBase32 ());
			Response.OutputStream.Write (bytes, 0, bytes.Length);
		}

		// --

		private List<RetentionParameters>  GetRetention ()
		{
			var  values = Request.QueryString.GetValues ("r") ?? new string[0];

			return values
				.Select (ParseRetention)
				.ToList ();
		}

		private RetentionParameters  ParseRetention (string  value)
		{
			var  sa = value.Split (new[] { ':' }, 2);
			Check (2 == sa.Length && int.TryParse (sa[0], out int  action) && Enum.IsDefined (typeof (RetentionAction), action), "E4365-25: CUBE method PUT retention " + value.Quote () + " malformed.");

			return new RetentionParameters
				{
					ActionCode = (RetentionAction) int.Parse (sa[0]),
					PolicyName = string.IsNullOrEmpty (sa[1]) ? null : sa[1],
				};
		}
	}
}
