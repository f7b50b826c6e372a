using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Communication.Interfaces;
using System.Web;
using System.Diagnostics;
using Common;
using System.Collections.Specialized;

namespace Communication.Server.HTTP
{
	/// <summary>
	/// Implements a <see cref="ICookieWebSessionBinder"/> that represents a client cookie
	/// as a stateful anonymous session.
	/// </summary>
	class CookieWebSessionBinder : ICookieWebSessionBinder
	{
		public const string CookieIdentifier = "quasadex";
		public const string VerificationParameter1 = "__vc";
		public const string VerificationParameter2 = "__verifycookiesupport";
		/// <summary>
		/// States are told apart by type, never by instance. The abstract Validate and Create bases
		/// group states for the branch decisions in TryGetSession.
		/// </summary>
		protected abstract class BinderState
		{
			public override string ToString()
			{
				return this.GetType().Name;
			}
		}
		private abstract class Validate : BinderState { }
		private class Initial : BinderState { }

		private class IdentifierPresent : BinderState { }

		private abstract class Create : BinderState { }
		private class SessionNotFound : Create { }
		private class SessionReady : BinderState { }

		private class Parameter1Present : BinderState { }
		private class CookieNotPresent : Validate { }
		private class Parameter1Valid : BinderState { }
		private class CookieSupportVerified : Create { }
		private class CookiesNotSupported : BinderState { }

		private class CookieSupportExpired : Validate { }

		private static int _seed = 0;

		private readonly int _id;

		private NameValueCollection _qs;

		/// <summary>
		/// This is the base36-encoded unique time taken when the binder is created. It goes into
		/// the query string as __vc, so the client's next request must arrive within 10 seconds.
		/// </summary>
		public string VerificationValue1 = Common.DateTimeEncoding.EncodeBase36(UniqueTimeSource.GetUniqueTime());

		protected HttpContextBase Context { get; private set; }

		protected IWebSessionManager Manager { get; private set; }

		protected BinderState State { get; private set; }

		public CookieWebSessionBinder(HttpContextBase context, IServiceProvider sp)
		{
			if (!ServiceProviderExtensions.TryGetService(sp, out IWebSessionManager manager))
				throw new ArgumentException("E2861-02: [" + nameof(CookieWebSessionBinder) + "] requires a [IWebSessionManager] which was not found on the given [" + sp + "].");

			this.Manager = manager;
			this.Context = context ?? throw new ArgumentNullException();
			// The per-process sequence number only labels the binder in ToString and trace output.
			this._id = Interlocked.Increment(ref _seed);
		}

		public override String ToString() => this.GetType().Name + "(" + this._id.ToString() + ")";

		/// <summary>
		/// Calls to Trace compile away unless VERBOSE is defined.
		/// </summary>
		[Conditional("VERBOSE")]
		protected void Trace(string message) => Common.Log.Network("[{0,-30}] {1}", this, message);


		/// <summary>
		/// Returns true when the request may be served now; session is then set. Returns false when
		/// a 302 has been written and nothing else must be sent. Throws for a GET or AUTH client
		/// whose cookie check failed.
		/// </summary>
		public bool TryGetSession(out Interfaces.IWebBrowserSession session)
		{
			bool handled;

			var request = this.Context.Request;

			this.State = new Initial();

			// get the query string
			this._qs = request.QueryString;
			session = null;

			var cookie = request.Cookies[CookieIdentifier];
			var raw = cookie?.Value;

			// does the client have a session cookie?
			raw = String.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
			// A cookie that is empty or only whitespace counts as absent.
			if (raw != null)
			{
				this.SetState(new IdentifierPresent());

				// P1:
				// if we have cookie in the header, do the standard thing of returning anonymous session with cookie information
				session = Manager.Lookup(raw);
				// An unknown or inactive session id takes the same cookieless path as a missing
				// cookie.
				if (session != null && session.IsActive)
				{
					this.SetState(new SessionReady());
				}
				else
				{
					this.SetState(new CookieNotPresent());
				}
			}
			else
			{
				this.SetState(new CookieNotPresent());
			}

			if (this.State is CookieNotPresent)
			{
				// the cookie wasn't in the header
				// it's either a POST or a GET during sign-in or the client doesn't support cookies

				// adding support to cookieless is a security hole and thus there shall be a special request parameter
				// that is not tampered and validates the other direct.
				// since the request will be replied with redirect with parameter inside the Location
				// it wont be cacheable by proxy servers...

				// once we visit the site for the first time with the correct token  we get a cookie that bounces us back (redirect)
				// and to the same page, this time, the cookie is used and the session is created, then the cookie token is removed from the url

				// now if we are continously in the loop we know the client doesn't send us the cookies.

				var vc1h = request.QueryString[VerificationParameter1];
				if (!String.IsNullOrWhiteSpace(vc1h))
				{
					// verify token
					this.SetState(new Parameter1Present());
					var vc1 = Common.DateTimeEncoding.DecodeBase36(vc1h);

					// acceptable timeout
					var vdiff = Math.Abs((DateTime.UtcNow - vc1).TotalSeconds);
					// The __vc time must be within 10 seconds of now, in either direction. A stale
					// value leaves the state at Parameter1Present, which makes GET and AUTH throw
					// below.
					if (vdiff < 10)
					{
						this.SetState(new Parameter1Valid());

						this.VerifyCookieSupport();
					}
				}
			}

			// SessionReady serves the request directly. CookieSupportVerified finishes the
			// round-trip with a second redirect. Every other state depends on the HTTP method.
			if (this.State is SessionReady)
			{
				handled = true;
			}
			else if (this.State is CookieSupportVerified)
			{
				// allocate session
				this.AllocateSessionAndRedirect();
				handled = false;
			}
			else
			{
				// Only GET and AUTH go through the redirect check. Any other method gets a new
				// session and cookie in the same response.
				var check = this.ShouldCheckCookieSupport(request.HttpMethod);
				if (check)
				{
					if (this.State is Create)
					{
						// no session allocated
						// allocate and start session and redirect the user to the page he actually requested
						// everything exists just the cookie verification query string was inserted by us.
						this.AllocateSessionAndRedirect();
						handled = false;
					}
					else if (this.State is Validate)
					{
						this.RedirectToCheckCookieSupport();

						// remember to not serve on this iteration
						handled = false;
					}
					else
					{
						// cookie less client
						throw new NotSupportedException("E2282-03: client " + this.Context.Request.UserAgent.Quote() + " does not seem to support cookies.");
					}
				}
				else
				{
					session = this.AllocateSessionDirect();
					handled = true;
				}
			}

			return handled;
		}

		private void SetState(BinderState snew)
		{
			if (this.State != snew)
			{
				// transition...
				this.State = snew;
			}
		}

		/// <summary>
		/// The match is exact and case-sensitive.
		/// </summary>
		private bool ShouldCheckCookieSupport(string method)
		{
			switch (method)
			{
				case "GET":
				case "AUTH":
					// only required on request requankcing basic user information
					return true;

				default:
					return false;
			}
		}

		private void RedirectToCheckCookieSupport()
		{
			var request = this.Context.Request;
			var response = this.Context.Response;

			// create response cookie with timeout value which makes the result
			// dependent on requrest timestamp
			var vv2 = CreateVerificationValue2();
			// Browsers return a Secure cookie only over HTTPS. Over plain HTTP the next request
			// therefore ends in CookiesNotSupported.
			var cookie = new HttpCookie(VerificationParameter2, vv2) { HttpOnly = true, Secure = true };
			response.SetCookie(cookie);

			// insert vc parameter into querystring
			var qs = new NameValueCollection(request.QueryString);
			qs.Add(VerificationParameter1, VerificationValue1);

			this.Redirect(qs);
		}

		private bool VerifyCookieSupport()
		{
			bool validate = false;
			var request = this.Context.Request;

			// CORE
			// so client sent us the correct request parameters in the query string
			// now we handle the verification of the cookie
			var cookie = request.Cookies[VerificationParameter2];
			// There are three outcomes: verified, expired (the cookie is present but invalid), or
			// no cookie at all. Only the first returns true.
			if (cookie != null)
			{
				// validate the cookie to server information
				if (this.ValidateVerificationValue2(cookie.Value))
				{
					this.SetState(new CookieSupportVerified());
					validate = true;

				}
				else
				{
					// cookie was invalidated by the server, was expired
					this.SetState(new CookieSupportExpired());
				}
			}
			else
			{
				// no cookie..., client doesn't support cookies, 
				// therefore we cannot start his session for we cannot return the cookie!
				this.SetState(new CookiesNotSupported());
			}
			return validate;
		}

		private IWebBrowserSession AllocateSessionDirect()
		{
			var session = this.Manager.CreateAnonymous(this.Context);

			var okey = new HttpCookie(CookieIdentifier, session.ID);
			okey.HttpOnly = true;
			this.Context.Response.SetCookie(okey);

			return session;
		}

		private void AllocateSessionAndRedirect()
		{
			var request = this.Context.Request;
			var response = this.Context.Response;

			// invalidate out cookie
			var cookie = new HttpCookie(CookieWebSessionBinder.VerificationParameter2);
			cookie.HttpOnly = true; // JS doesnt read the server cookie
			// An expiry in the past tells the browser to delete the verification cookie.
			cookie.Expires = DateTime.Now.AddDays(-1);
			cookie.Secure = true;
			response.SetCookie(cookie);

			// allocate session
			this.AllocateSessionDirect();

			// client was defined as supporting cookies (verified cookie){ allocate a session and redirect to real
			var qs = new NameValueCollection(request.QueryString);

			// remove validation indicator
			// session has been verified in the means of infrastructure
			qs.Remove(CookieWebSessionBinder.VerificationParameter1);

			this.Redirect(qs);
		}

		private static string CreateVerificationValue2()
		{
			var ut = Common.UniqueTimeSource.GetUniqueTime();
			var vv2 = Common.DateTimeEncoding.EncodeBase36(ut);
			return vv2;
		}

		/// <summary>
		/// The cookie time plus 10 seconds must lie after UtcNow. A value encoding 12:00:00 is
		/// accepted until just before 12:00:10. Any decode exception counts as invalid.
		/// </summary>
		private bool ValidateVerificationValue2(string value)
		{
			try
			{
				var vvt = Common.DateTimeEncoding.DecodeBase36(value);

				var va = vvt.AddSeconds(10);
				return va > DateTime.UtcNow;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private void Redirect(NameValueCollection qs)
		{
			var response = this.Context.Response;
			var request = this.Context.Request;

			// resend the request + query-string (at least the verification parameters)
			String url;

			var host = request.Headers["host"];
			// Everything after the first '?' is discarded. The query string is rebuilt only from
			// qs.
			url = this.Context.Request.Url.ToString().Split('?').First();
			if (qs.Count > 0)
				url = url + "?" + UriConverter.EncodeQueryString(qs);

			// Status is set before Location. The caller must not write a body after a false return
			// from TryGetSession.
			response.StatusCode = 302;
			response.AddHeader("Location", url);

			//CORS/HTTP/AUTH workaround
			ICORSWebHandlerSupport cors;
			// The 302 carries CORS headers only when an ICORSWebHandlerSupport can be created. No
			// session is passed.
			if (ObjectFactory.TryCreateInstance<ICORSWebHandlerSupport>(out cors))
			{
				cors.SetCORSResponseHeaders(null, this.Context);
			}
		}
	}
}
