/*
 * Runs a challenge-response login over HTTP for the A4282-01 scheme. The first request carries a
 * client certificate in the body, either a single certificate or a PKCS#7 collection opened
 * through the server's Protection, and a base32 nonce R1 in the Authorization header. The server
 * draws its own nonce R2 and combines both nonces into a secret. It registers a verifier derived
 * from that secret and a fresh access token with DA.AuthRequest, then replies 202 with the secret
 * encrypted to the certificate's RSA public key. A later request that presents the verifier in the
 * Authorization header is checked with DA.AuthValidate and, on success, answered with the
 * serialized token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using DORLERIA.Converters;
using DORLERIA.Security;

using Common;
using Communication;
using Communication.Exceptions;
using Communication.Server.HTTP.Abstract;

using Security.Interfaces;
using Security.OAuth;
using Security.X509;
using Security.Context;

using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Diagnostics;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network.Host
{      
	// -- 

	internal class CUBE_AUTH : WebTask
	{
		// --

		public CUBE_AUTH (WebCallContext cc) : base (cc)
		{
		}  // method

		/// <summary>
		/// Serves three roles: the scheme word the nonce header must start with, the
		/// WWW-Authenticate challenge value, and the suffix of the challenge content type.
		/// </summary>
		public static string Scheme { get { return "A4282-01"; } }

		// --

		public IClientCertificateManager  CCM { get { return Dispatcher.Server.CCM; } }

		// --

		protected override bool  ShowVerbose { get { return base.ShowVerbose || ClassTrace.IsTraceEnabled (typeof (DRATAVELAuthenticationTraceFlag)); } }

		// --

		protected override bool  OnBegin ()
		{
			// The content type alone picks the branch: a raw certificate, a PKCS#7 collection, or
			// anything else, which is treated as the verifier step.
			string  ft = (this.Request.ContentType);

			string  ha = (this.Request.Headers ["Authorization"]);
			Trace (this.ShowVerbose, "R4281-19: WAS method " + this.Request.HttpMethod + (!string.IsNullOrWhiteSpace (ft) ? (" content " + ft.Quote ()) : "") + " authorization " + ha?.Quote () + " ...");

			// Follows the same steps as AuthenticateStart plus SendChallengeResponse, but uses the
			// posted certificate directly instead of opening a credential from a collection.
			if ("x-application/x509-certificate" == ft)
			{
				X509Certificate2 cert = null;
				{
					var cb = GetRequestContentBytes ();

					cert = new X509Certificate2 (cb);
				}

				var ac = null as AuthenticationContext;
				{
					ac = new AuthenticationContext (this, cert);
					// Nonce_R1 must be set before anything reads Secret, Verifier or
					// ProtectedSecret, because Secret is computed once, on first access, from R1
					// and R2. The Trace on the next line is the first such read.
					ac.Nonce_R1 = ExtractNonce ();

					Trace (this.ShowVerbose, "M4282-10: WAS authenticate " + cert.Subject.Quote () + " secret " + ac.Secret.To20String () + " ...", ac.Verifier.ToHex ());
				}
				
				var ap = new AuthRequestParameters ();
				{
					ap = CertificateConverter.PopulateCertificateParameters (cert, ap);
				}

				// Stores the verifier with the newly drawn access token and the certificate
				// parameters. The later verifier request hands the same kind of value to
				// DA.AuthValidate.
				DA.AuthRequest (ac.Verifier, ac.AccessToken, ap);

				// The 202 body is the encrypted secret, and recovering the secret needs the
				// certificate's private key.
				this.Response.StatusCode = 202;
				{
					this.Response.AddHeader ("WWW-Authenticate", Scheme);
					this.Response.ContentType = "x-application/" + Scheme;

					this.Response.OutputStream.Write (ac.ProtectedSecret);
				}
			}
			else if ("application/pkcs7-mime" == ft)
			{
				var certcol = new X509Certificate2Collection ();
				{
					var cb = GetRequestContentBytes ();

					certcol.Import (cb);
				}

				// Opens the credential, registers the pending login, and returns the context whose
				// cached values the challenge reuses.
				var ac = AuthenticateStart (certcol);

				SendChallengeResponse (ac);
			}
			else
			{
				// No certificate content type matched, so the Authorization header is expected to
				// hold the scheme followed by a base32 verifier.
				byte[] verifier = TryExtractVerifier (ha);
				if (null != verifier)
				{
					object  ad = DA.AuthValidate (verifier);

					// Any result other than AuthTokenData, including null, ends in 403.
					if (ad is AuthTokenData av)
					{
						var  ut = new AccessToken ()
									{
										access_token = av.AccessToken, 
										expires_in = av.ExpiresIn
									};

						var  sd = new WebAuthenticationSerializer ().SerializeToken (ut);

						this.Response.StatusCode = 200;
						this.Response.ContentType = TokenContentType;
						this.Response.OutputStream.Write (sd);

						Trace (this.ShowVerbose, "M4287-09: WAS authentication successful, token created:", ut.ToDebugString ());
					}
					else
					{
						Warning (true, "W4352-12: WAS token [" + (ad) + "] was not supported.");
						this.Response.StatusCode = 403;
					}
				}
				else
				{
					// A missing or undecodable verifier gives 401 with the scheme as challenge.
					this.Response.StatusCode = 401;
					{
						this.Response.AddHeader ("WWW-Authenticate", Scheme);
					}
				}
			}

			return true;
		}

		// -- Helpers

		private AuthenticationContext  AuthenticateStart (X509Certificate2Collection  certcol)
		{
			// OpenCredential turns the PKCS#7 collection into a credential. Its certificate
			// supplies the RSA key, and the credential supplies the parameters stored with the
			// request.
			var  cred = this.Dispatcher.Server.Protection.OpenCredential (certcol);

			var  cert = cred.GetX509Certificate2 (false);

			var  ac = new AuthenticationContext (this, cert);
			{
				ac.Nonce_R1 = ExtractNonce ();

				Trace (this.ShowVerbose, "M4282-10: WAS authenticate " + cred.UserName.Quote () + " secret " + ac.Secret.To20String () + " ...", ac.Verifier.ToHex ());
			}
			
			var  ap = new AuthRequestParameters ();
			{
				ap = CertificateConverter.PopulateCertificateParameters (cred, ap);
			}

			DA.AuthRequest (ac.Verifier, ac.AccessToken, ap);

			return ac;
		}

		private void  SendChallengeResponse (AuthenticationContext  ac)
		{
			this.Response.StatusCode = 202;
			{
				this.Response.AddHeader ("WWW-Authenticate", Scheme);
				this.Response.ContentType = "x-application/" + Scheme;

				this.Response.OutputStream.Write (ac.ProtectedSecret);
			}

		}

		private byte[]  TryExtractVerifier (string  value)
		{
			value = !string.IsNullOrWhiteSpace (value) ? value : (null);

			byte[] verifier = (null);

			if (null != value)
			{
				// With a split limit of 2, everything after the first space is the verifier text,
				// and the first part is not compared with Scheme. A header holding only 'A4282-01'
				// gives one part, so null is returned.
				var sa = value.Split (new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
				if (1 < sa.Length)
				{
					// Text that does not decode as base32 also yields null.
					if (Base32Encoding.TryGetBytes (sa[1], out byte[] buf))
					{
						verifier = buf;
					}
				}
			}

			return verifier;
		}

		private byte[]  ExtractNonce ()
		{
			string  value = Request.Headers ["Authorization"];
			value = !string.IsNullOrWhiteSpace (value) ? value : (null);

			// The header must read 'A4282-01 <base32>', and its payload must decode to at least 16
			// bytes. Each Check covers one way this can fail.
			Check (null != value, "E4282-14: server response was missing authenticate header.");

			var sa = value.Split (new char[] {' '}, 2, StringSplitOptions.RemoveEmptyEntries);
			Check (2 == sa.Length, "E4282-15: server response malformed authenticate header.");
			
			Check (sa[0] == Scheme, "E4282-16: server response bad scheme.");

			byte[] ba = Base32Encoding.GetBytes (sa [1]);
			Check (16 <= ba.Length, "E4286-03: nonce must be at least 16 bytes.");

			return ba;
		}

		private byte[]  GetRequestContentBytes ()
		{
			// Reads the whole request body into memory, and the request input stream is disposed
			// once it has been read.
			using (var ms = new MemoryStream ())
			{
				using (var s = this.Request.InputStream)
				{
					s.CopyTo (ms);

					return ms.ToArray ();
				}
			}
		}

		private IX509Certificate  LoadCertificateFromContent ()
		{
			X509Certificate2 cert = null;
			{
				var cb = GetRequestContentBytes ();

				cert = new X509Certificate2 (cb);
			}

			var xc = X50XCertificate.Create (cert);

			return xc;
		}

		// --

		public	static	string	TokenContentType = "x-application/a4282-01";

		/// <summary>
		/// Holds one login attempt. Each derived value sits in a Lazy, so it is drawn or computed
		/// once and every later read agrees. This keeps the ProtectedSecret sent and the Verifier
		/// registered tied to the same Secret.
		/// </summary>
		private	class	AuthenticationContext
		{
			public	AuthenticationContext (CUBE_AUTH  parent, X509Certificate2  certificate)
			{
				this.Parent = parent;
				this.Certificate = certificate;

				this._secret = new Lazy<byte[]> (ValidateSecret);
				this._protectedsecret = new Lazy<byte[]> (ValidateProtectedSecret);
				this._nonce = new Lazy<byte[]> (ValidateNonce);
				this._token = new Lazy<string> (ValidateToken);
			}
			
			public	X509Certificate2		Certificate { get; }

			public	byte[]					Nonce_R1 { get; set; }
			public	byte[]					Nonce_R2 { get { return this._nonce.Value; } }
			public	byte[]					Secret { get { return this._secret.Value; } }
			public	byte[]					ProtectedSecret { get { return this._protectedsecret.Value; } }
			/// <summary>
			/// Recomputed by ToSHA256 on each read, but always from the cached Secret.
			/// </summary>
			public	byte[]					Verifier { get { return this.Secret.ToSHA256 (); } }
			public	string					AccessToken { get { return this._token.Value; } }
			
			private	byte[]		ValidateNonce ()
			{
				var ba = new byte[16];
				// R2 is 16 fresh random bytes, matching the minimum length required of R1.
				RandomNumberGenerator.Create ().GetBytes (ba);

				this.Parent.Trace (this.Parent.ShowVerbose, "M4286-04: WAS using R2 " + ba.ToHex () + ".");

				return ba;
			}

			private	byte[]		ValidateProtectedSecret ()
			{
				byte[] ba = null;
				{
					using (var rsa = this.Certificate.GetRSAPublicKey ())
					{
						// Encrypts with the certificate's RSA public key using PKCS#1 v1.5
						// padding.
						ba = rsa.Encrypt (this.Secret, RSAEncryptionPadding.Pkcs1);
					}
				}

				return ba;
			}

			private	byte[]		ValidateSecret ()
			{
				// Starts from CloneBuffer of R1 and combines it with R2 through Xor, so R1 must
				// already be set when Secret is first read.
				byte[] ba = Nonce_R1.CloneBuffer ();

				ba.Xor (this.Nonce_R2);

				return ba;
			}

			private	string		ValidateToken ()
			{
				string  token = null;
				{
					// The access token is 16 random bytes rendered as base32 text and is unrelated
					// to either nonce.
					var rf = new byte[16];
					RandomNumberGenerator.Create ().GetBytes (rf);

					token = rf.ToBase32 ();
				}

				this.Parent.Trace (this.Parent.ShowVerbose, "M4286-08: WAS using token " + token + ".");

				return token;
			}

			// --

			public	CUBE_AUTH					Parent { get; }

			// --

			private readonly Lazy<byte[]>			_secret;
			private readonly Lazy<byte[]>			_protectedsecret;
			private readonly Lazy<byte[]>			_nonce;
			private readonly Lazy<string>			_token;
		}
	}
}
