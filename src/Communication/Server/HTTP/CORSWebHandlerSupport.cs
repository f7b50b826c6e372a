/*
 * Adds CORS headers only when the request's Origin names the same host as the request URL but
 * differs in scheme or port. Same-origin, other-host, missing or unparseable origins get no CORS
 * headers.
 */
using System;
using System.Web;
using Communication.Interfaces;

namespace Communication.Server.HTTP
{
	class CORSWebHandlerSupport : ICORSWebHandlerSupport
	{
		public void SetCORSResponseHeaders(object session, object context)
		{
			bool crossorigin = true;

			var httpcontext = (HttpContextBase)context;
			var request = httpcontext.Request;
			var response = httpcontext.Response;
			Uri url = httpcontext.Request.Url;

			Uri origin;
			if (Uri.TryCreate(request.Headers["origin"], UriKind.Absolute, out origin))
			{
				if (origin.IsBaseOf(url))
				{
					// same origin, nothing to allow
					crossorigin = false;
				}
				else if (origin.Host == url.Host)
				{
					response.Headers.Add("Access-Control-Allow-Origin", origin.GetLeftPart(UriPartial.Authority));
				}
				else
				{
					// foreign origin, nothing to allow
					crossorigin = false;
				}
			}
			else
			{
				crossorigin = false;
			}

			// Credentials, methods and headers are added only alongside the echoed origin above.
			if (crossorigin)
			{
				response.Headers.Add("Access-Control-Allow-Credentials", "true");
				response.Headers.Add("Access-Control-Allow-Methods", "GET, POST");
				response.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
			}
		}
	}
}
