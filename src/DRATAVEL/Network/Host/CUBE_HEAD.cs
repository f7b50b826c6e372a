/*
 * Answers HEAD requests about stored content. A 'd' query with a base32 32-byte digest gives 200
 * or 404, depending on whether CUBEFunctionDriver.Head reports that the content exists. A body of
 * type x-application/cube4296 holding a key set is answered with a key set of the same type
 * listing only the keys not stored. Any other request is rejected while the parameters are built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using DORLERIA.Converters;
using DORLERIA.Security;

using Common;
using Communication;
using Communication.Exceptions;
using Communication.Server.HTTP.Abstract;

using Security.Interfaces;
using Security.OAuth;
using Security.X509;

using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Network.WS;
using DRATAVEL.Serialization;

using WE = System.ArgumentException;

namespace DRATAVEL.Network.Host
{      
	// -- 

	internal class CUBE_HEAD : WebTask
	{
		// --

		public CUBE_HEAD (WebCallContext cc) : base (cc)
		{
			this._p = new Lazy<Parameters> (ValidateParameters);
		}  // method

		// --

		private const	string StreamKeySetContentType = "x-application/cube4296";

		// -- Properties

		private Parameters  P { get { return this._p.Value; } }

		// -- Validation

		private Parameters  ValidateParameters ()
		{
			var  rs = Request;

			var  p = new Parameters ();

			string key = rs.QueryString ["d"];
			if (null != key)
			{
				this.Check (Base32Encoding.TryGetBytes (key, out byte[]  buf), "E4292-20: digest decoding error.");
				this.Check (32 == buf.Length, "E4292-21: digest decoding error.");

				p.StreamKey = buf;
			}
			else if (StreamKeySetContentType == rs.ContentType)
			{
				using(var s = rs.InputStream)
				{
					var ks = DRATAVEL.Serialization.StreamKeySetSerializer.Deserialize (s, int.MaxValue);
					
					p.KeySet = ks;
				}
			}
			else
			{
				// Thrown inside the Lazy, so it surfaces on the first read of P in OnBegin.
				throw new WE ("E4263-11: CUBE method HEAD parameter 'd' missing.");
			}

			return p;
		}

		// --

		protected override bool  OnBegin ()
		{
			byte[] ck = P.StreamKey;
			if (ck != null)
			{
				Response.StatusCode = ExistsContent (ck) ? 200 : 404;
			}
			else
			{
				var cs = P.KeySet;
				if (cs != null)
				{
					var csr = ProcessMultiKeyRequest (cs);

					Response.ContentType = StreamKeySetContentType;

					using (var os = Response.OutputStream)
					{
						DRATAVEL.Serialization.StreamKeySetSerializer.Serialize (csr, os);
					}

					// For example, 3 keys asked with 1 already stored are logged as '3 -> 2'.
					Trace (this.ShowVerbose, "M4296-13: HEAD multi request " + P.KeySet.StreamKeys.Count + " -> " + csr.StreamKeys.Count + " key(s) ...");
				}
				else
				{
					// Reached only when the deserializer returned null for the posted body.
					Response.StatusCode = 403;
				}
			}

			return true;
		}

		// --

		private	DRATAVEL.Data.StreamKeySet  ProcessMultiKeyRequest (DRATAVEL.Data.StreamKeySet  set)
		{
			// Keeps the request order and only the keys whose content is missing. Each key costs
			// one Head call.
			var  q = new DRATAVEL.Data.StreamKeySet ();
			{
				q.StreamKeys = new List<byte[]> ();

				foreach (var  key in set.StreamKeys)
				{
					if (!ExistsContent (key))
					{
						q.StreamKeys.Add (key);
					}
				}
			}

			return q;
		}

		// --

		private bool ExistsContent (byte[] contentkey)
		{
			var hp = new HeadParameters ();
			{
				hp.ContentKey = contentkey;
			}

			var hr = CUBEFunctionDriver.Head (this, hp);

			return hr.Exists;
		}

		// --

		private	class	Parameters
		{
			public	byte[]					StreamKey;
			public	DRATAVEL.Data.StreamKeySet			KeySet;
		}

		private	readonly	Lazy<Parameters>		_p;
	}
}
