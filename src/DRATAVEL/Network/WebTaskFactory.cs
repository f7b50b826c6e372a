/*
 * Turns an incoming HTTP request into the CUBE web task that will handle it. Create splits the
 * application-relative path into segments and picks the API method name from them or from the HTTP
 * verb. It then attaches an authorization ticket to the call context and instantiates the Host
 * task for that method. The ticket comes from the HTTP context's security context, from a bearer
 * token checked by the data accessor, or from an anonymous fallback, in that order.
 * Unauthenticated calls still get a task but carry a response header marking them.
 */
using System;
using System.Web;
using System.Linq;

using Common;
using Communication.Interfaces.HTTP;

using DORLERIA.Streams.Abstract;

using DRATAVEL.Security;
using DRATAVEL.Network.Abstract;

namespace DRATAVEL.Network
{
	internal static class WebTaskFactory
	{
		/// <summary>
		/// Read on every Create call; when true, the routing attributes are logged with credentials
		/// removed.
		/// </summary>
		public static bool ShowVerbose = false;

		public static WebTask Create(WebCallContext cc)
		{
			WebTask result;
			var context = cc.HttpContext;
			var request = context.Request;
			var rat = new RoutingAttributes();

			rat.RequestContentType = request.ContentType;
			// This throws ApplicationException when the request path does not lie under the
			// application path.
			rat.PathSegments = GetApplicationRelativePath(request);
			rat.HttpMethod = request.HttpMethod;
			rat.APIMethod = GetAPIMethod(rat);

			rat.RawAuthorization = request.Headers["Authorization"];

			// A ticket already attached by the hosting security context takes precedence over any
			// Authorization header.
			if (cc.HttpContext is IHttpContextSecurity security
				&& security.SecurityContext is IAuthorizationTicket ticket
			) {
				cc.Ticket = ticket;
			}
			else {
				var token = GetAccessToken(rat.RawAuthorization);
				if (token != null)
				{
					rat.AccessToken = token;
					// The ticket is the data accessor's verdict on the bearer token.
					cc.Ticket = cc.Dispatcher.GetDatabaseAccessor().AuthCheck(rat.AccessToken);
				}
				else
				{
					// the only remaining option is an explicit anonymous session attempt:
					cc.Ticket = new AuthorizationTicket { UserName = "anonymous" };
				}
			}
			// An unauthenticated ticket does not stop the request; this header is the only mark it
			// gets here.
			if (!cc.Ticket.IsAuthenticated)
			{
				context.Response.AddHeader("X-Auth-Status", "anonymous"); // -- INDICATOR OF THE UNAUTHENTICATED STATE --			
			}

			// Matching uses the CUBE_METHOD member names, so the segment or verb must match their
			// case exactly. POST shares the PUT task, and GET is the only task that also receives
			// the path segments.
			switch (rat.APIMethod)
			{
			case nameof(DRATAVEL.API.CUBE_METHOD.STATUS):
				// FORM STATUS REQUEST:
				result = new Host.CUBE_STATUS(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.AUTH):
				// AUTHORIZATION CHECK:
				result = new Host.CUBE_AUTH(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.ATTACH):
				// ATTACH NOTARIZE REQUEST:
				result = new Host.CUBE_ATTACH(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.DELETE):
				// DELETE CONTENT REQUEST:
				result = new Host.CUBE_DELETE(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.GET):
				// GET SIGNED ATTACHMENT:
				result = new Host.CUBE_GET(cc, rat.PathSegments);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.HEAD):
				// GET ATTACHMENT INFO:
				result = new Host.CUBE_HEAD(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.MANIFEST):
				// GET ATTACHMENT MANIFEST:
				result = new Host.CUBE_MANIFEST(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.QUERY):
				// GET WORM QUERY DATA:
				result = new Host.CUBE_QUERY(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.RETAIN):
				// RETENTION REQUEST:
				result = new Host.CUBE_RETAIN(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.PUT):
			case "POST":
				// ATTACH AND SIGN REQUEST:
				result = new Host.CUBE_PUT(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.SUBSCRIBE):
				// SUBSCRIPTION REQUEST:
				result = new Host.CUBE_SUBSCRIBE(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.PULL):
				// PULL DATA REQUEST:
				result = new Host.CUBE_PULL(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.PUSH):
				// PUSH DATA REQUEST:
				result = new Host.CUBE_PUSH(cc);
				break;
			case nameof(DRATAVEL.API.CUBE_METHOD.OPTIONS):
				// OBTAIN BASIC CUBE CONFIG:
				result = new Host.CUBE_OPTIONS(cc);
				break;
			default:
				// An unlisted verb or segment throws before any task is created.
				throw new ArgumentException("E4265-15: CUBE web API method " + rat.APIMethod + " not supported.");
			}
			if (ShowVerbose)
			{
				// Credentials are cleared before logging, so neither the raw header nor the token
				// reaches the debug log.
				rat.RawAuthorization = null;
				rat.AccessToken = null;
				Log.CreateDebug()
					.WithHeader("M4267-14: CUBE web API task [" + result + "] " + rat.PathSegments.ToSeparatorList("/") + ":")
					.WithFormattedData(rat)
					.Submit();
			}
			return result; // assembled!
		}

		/////////////////////////////////////////////////////////////
		// helper functions:

		private static string GetAPIMethod(RoutingAttributes rat)
		{
			// check for OPTIONS METHOD or any extension methods:
			string result;
			// For example, path "STATUS" with verb GET gives STATUS. Path "file.txt" keeps GET
			// because its segment contains a dot, and an empty path keeps the verb.
			string argument = rat.PathSegments.FirstOrDefault();
			string endpoint = rat.HttpMethod;
			if (!String.IsNullOrEmpty(argument) && !argument.Contains('.'))
			{
				endpoint = argument;
			}
			result = endpoint;
			return result; // API METHOD
		}

		/// <summary>
		/// Routing data gathered in Create; it is used there and in the verbose log only.
		/// </summary>
		private class RoutingAttributes
		{
			public string RequestContentType;
			public string[] PathSegments;
			public string HttpMethod;
			public string APIMethod;
			public string RawAuthorization;
			public string AccessToken;
		}

		private static string[] GetApplicationRelativePath(HttpRequestBase request)
		{
			string[] result;
			string rootpath;
			string fullpath;

			rootpath = request.ApplicationPath;
			fullpath = request.Path;
			// The prefix test is case-sensitive. For example, application path "/app" and request
			// path "/app/STATUS" leave "/STATUS" for PathBuilder to split into segments.
			if (!fullpath.StartsWith(rootpath))
			{
				throw new ApplicationException("E4267-15: unexpected request path.");
			}
			fullpath = fullpath.Substring(rootpath.Length);
			result = PathBuilder.Parse(fullpath).ToArray();
			return result; // as segments
		}

		/// <summary>
		/// The split happens at the first space only, and the scheme is compared
		/// case-insensitively. For example, "Bearer abc def" yields "abc def", while "Bearer" alone
		/// or any other scheme yields null.
		/// </summary>
		private static string GetAccessToken(string argument)
		{
			string result = null;
			if (!string.IsNullOrWhiteSpace(argument))
			{
				string[] parts = argument.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length > 0)
				{
					string authmethod = parts[0].ToLower();
					if ("bearer" == authmethod)
					{
						if (1 < parts.Length)
						{
							result = parts[1];
						}
					}
				}
			}
			return result; // access token, null if not found
		}
	}
}
