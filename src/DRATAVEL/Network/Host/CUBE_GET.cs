/*
 * Serves GET requests in one of three ways, chosen once per request by the lazily built
 * Parameters. A 'd' query holding a base32 32-byte digest streams that content from
 * CUBEFunctionDriver.Get. An Upgrade header with a usable web-socket handshake hands the
 * connection to CUBEWebSocketService. Any other request is served as a file from the configured
 * local web application directory or, when none is set, from embedded resources. The work runs
 * asynchronously, so OnBegin returns false and completion is reported through SetComplete.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

using DORLERIA.Converters;
using DORLERIA.Security;

using Common;
using Communication;
using Communication.Exceptions;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.WebSockets;

using Security.Interfaces;
using Security.OAuth;
using Security.X509;

using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Network.WS;
using DRATAVEL.Serialization;

namespace DRATAVEL.Network.Host
{      
	// -- 

	internal class CUBE_GET : WebTask
	{
		// --

		public CUBE_GET (WebCallContext  cc, string[] segments) : base (cc)
		{
			this.Segments = segments;

			this._parameters = new Lazy<Parameters> (ValidateParameters);
		}  // method

		// --

		private	static	bool  _appdirwasmissing;

		// --

		private Parameters  P { get { return this._parameters.Value; } }

		protected string[]  Segments { get; }

		// --

		private Parameters  ValidateParameters ()
		{
			var  rs = Request;

			var  p = new Parameters ();

			// -- "d=digest"

			string key = rs.QueryString ["d"];
			if (null != key)
			{
				// A 'd' that is present but malformed is rejected instead of falling back to
				// upgrade or file handling.
				this.Check (Base32Encoding.TryGetBytes (key, out byte[]  buf), "E4263-09: digest decoding error.");
				this.Check (32 == buf.Length, "E4263-10: digest decoding error.");

				p.StreamKey = buf;
			}
			else
			{
				// --

				var wu = Request.Headers ["Upgrade"];
				// ConnectExtract runs only when an Upgrade header exists, and a null result falls
				// through to file handling.
				var wc = null != wu ? WebSocketHandlerHelper.ConnectExtract (Context) : (null);

				if (null != wc)
				{
					p.Upgrade = wc;
				}
				else
				{
					// -- "path"

					p.FileName = (Segments?.ToPath ());
				}
			}

			return p;
		}

		// --

		protected override bool  OnBegin ()
		{
			// Returning false leaves the request open. The continuation passes t.Exception to
			// SetComplete, and that value is null when Work ran to completion.
			Work ()
				.ContinueWith (t => SetComplete (t.Exception));

			return false;
		}

		private async Task  Work ()
		{
			byte[] ck = P.StreamKey;
			if (ck != null)
			{
				Response.StatusCode = 200;
				Response.ContentType = "application/octet-stream";

				var  gp = new GetParameters
						{ 
							ContentKey = ck
						};

				using (var ss = CUBEFunctionDriver.Get (this, gp))
				{
					await ss.CopyToAsync (this.Response.OutputStream);
				}
			}
			else
			{
				// --

				WebSocketConnect wc = P.Upgrade;
				if (wc != null)
				{
					await ConnectWebService (wc);
				}
				else
				{
					await ProcessLocalFile (P.FileName);
				}
			}
		}

		// --

		private	Task  ConnectWebService (WebSocketConnect  connect)
		{
			// The checks run in order: the context must support raw sockets, the handshake must be
			// valid, and no sub-protocol may be requested.
			if (!(Context is IRawSocketContext rd))
			{
				throw new NotSupportedException ("E4488-20: CUBE web-socket not supported.");
			}

			if (!connect.IsValid)
			{
				throw connect.Error ?? new WebSocketServerException ("E4488-15: CUBE web-socket connection failed.");
			}

			if (0 != connect.ProtocolsRequested.Length)
			{
				throw new NotSupportedException ("R4488-18: CUBE web-socket protocols unsupported.");
			}

			// The socket is switched to raw mode with the CUBE service before the handshake is
			// confirmed. Nothing remains to await, so a completed task is returned.
			IRawSocketService  rs = new CUBEWebSocketService (this);

			rd.SwitchToRawMode (rs, null);

			WebSocketHandlerHelper.ConnectConfirm (Context, connect);

			return Task.FromResult (0);
		}

		// --

		private string  TranslateLocalFile (string  directory, string  filename)
		{
			if (directory.StartsWith ("file:"))
			{
				Uri  uri;
				if (Uri.TryCreate (directory, UriKind.Absolute, out uri))
				{
					directory = uri.LocalPath;
				}
				else
				{
					throw new ArgumentException ("E4455-01: uri parsing error.");
				}
			}

			filename = Path.Combine (directory, filename);

			// The trailing separator makes the prefix test match whole directories, so base
			// '/srv/app/' rejects '/srv/appdata/x'. For example, directory '/srv/app' with
			// filename '../etc/x' resolves to '/srv/etc/x' and is rejected. An empty directory is
			// checked against the current directory.
			string  basepath = Path.GetFullPath (!string.IsNullOrEmpty (directory) ? directory : ".")
									.TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string  fullpath = Path.GetFullPath (filename);

			if (!fullpath.StartsWith (basepath, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException ("E4455-02: file path outside application directory.");
			}

			// Returns the combined path rather than the fully resolved one, and that combined path
			// is what gets opened.
			return filename;
		}

		private async Task  ProcessLocalFile (string filename)
		{
			// An empty path, as for the root URL, serves default.html.
			filename = !string.IsNullOrWhiteSpace (filename) ? filename : "default.html";

			var directory = this.Dispatcher.Configuration.LocalWebApplicationDirectory;
			if (null != directory )
			{
				filename = TranslateLocalFile (directory, filename);

				Trace (this.ShowVerbose, "M4367-03: CUBE method GET file " + filename.Quote () + " ...");

				using (var fs = File.OpenRead (filename))
				{
					Response.ContentType = ContentTypeConverter.GetContentType (filename);

					await fs.CopyToAsync (this.Response.OutputStream);
				}
			}
			else
			{
				// The flag is static, so the warning is shown only the first time across all
				// instances.
				Warning (!_appdirwasmissing, "E4367-04: CUBE application directory was not configured, using embedded resources.");
					
				_appdirwasmissing = true;

				// The resource name is the fixed prefix plus the requested path as given, with no
				// directory check.
				using (var s = this.GetType ().Assembly.GetResourceStream ("U4799-" + filename))
				{
					await s.CopyToAsync (this.Response.OutputStream);
				}
			}
		}
		
		// --

		private class Parameters
		{
			public	byte[]				StreamKey;
			public	string				FileName;
			public	WebSocketConnect	Upgrade;
		}

		private readonly Lazy<Parameters>		_parameters;

	}  // ref
}
