/*
 * Completes a sign-in redirect. It reads the handshake URL and code from the query string and
 * authenticates with them using the device certificate. It then resets the user's client entry and
 * stores an access token and an endpoint for each service binding the handshake returned. It ends
 * with a 303 redirect to the site root, carrying the user name and a service URI resolved against
 * the handshake URL. Reset is awaited before any endpoint is registered on the entry.
 */
using DORLERIA.Security;
using Applications.Chat.Diagnostics;
using Security.OAuth;
using Communication.Server.DIGID.Messages;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;

namespace Applications.Chat.Services.DIGID
{
    using static ClassTrace;

    internal class DigidTokenHandler : StatefulObject
    {
        public IAONProtectionService Protection { get; }

        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DigidTokenHandler));

        public DigidTokenHandler(IAONProtectionService protection)
        {
            Protection = protection ?? throw new ArgumentNullException(nameof(protection));
        }

        public async Task AcceptToken(HttpContextBase context)
        {
            var response = context.Response;

            Trace(Verbose, "M4648-23: CHAT accept OpenID token:", context.Request.QueryString.ToDebugString());

            var hsurl = context.Request.QueryString["hsurl"];
            var code = context.Request.QueryString["code"];

            var handshake = new CubeAuthenticationHandshake();
            handshake.ServiceSecurity = DeviceCertificateManager.DeviceCertificate;
            handshake.ServiceName = ChatConfiguration.DigidServiceName;

            await handshake.Authenticate(hsurl, code);

            var username = handshake.RemoteIdentity.UserName;
            // createif: true asks for a new entry when the user has none yet.
            var clm = GetClientEntry(username);

            await clm.Reset();

            var numberoftokens = await RegisterServiceEndpoints(clm, hsurl, handshake);

            Trace(Verbose, $"M4653-07: CHAT received {numberoftokens} token(s) from {hsurl.Quote()}.");

            var rp = new NameValueCollection();
            rp.Add("flow", "digid");
            rp.Add("UserName", username);
            rp.Add("ServiceURI", GetServiceURI(hsurl, "scm4653"));

            // 303 See Other makes the browser follow up with a GET to the redirect location.
            response.StatusCode = 303;
            response.RedirectLocation = "/?" + UriConverter.EncodeQueryString(rp);

            Trace(Verbose, "M4655-13: CHAT authentication OpenID completed, redirect ...", rp.ToDebugString());
        }

        private string GetServiceURI(string hsurl, string serviceuri)
        {
            var baseuri = new Uri(hsurl);
            var absoluteuri = new Uri(baseuri, serviceuri);

            return absoluteuri.ToString();
        }

        private DigidClientManager GetClientEntry(string username)
        {
            return DigidClientManager.GetEntry(username, Protection, createif: true);
        }

        private async Task<int> RegisterServiceEndpoints(DigidClientManager clm, string hsurl, CubeAuthenticationHandshake handshake)
        {
            var result = 0;

            var baseuri = new Uri(hsurl);
            var username = clm.UserName;

            // A missing binding list is treated as empty, which leads to the warning below.
            foreach (var binding in handshake.Response.sepl ?? new List<HandshakeServiceBinding>())
            {
                var ep = binding.endpoint;
                var uri = default(Uri);
                
                if (Uri.TryCreate(ep, UriKind.RelativeOrAbsolute, out uri))
                {
                    // Relative endpoints are resolved against the handshake URL, in the same way
                    // as in GetServiceURI.
                    uri = uri.IsAbsoluteUri ? uri : new Uri(baseuri, uri);

                    Trace(Verbose, $"M4655-12: service ({username}, {binding.service}) endpoint {uri.ToString().Quote()} register access-token ...");

                    // A binding without its own token falls back to the handshake's common token,
                    // and every token gets the handshake's ttl as its lifetime.
                    await AccessTokenManager.RegisterToken(
                        new TokenRequest
                        {
                            URI = uri.ToString(),
                            UserName = username
                        },
                        new AccessToken
                        {
                            access_token = binding.token ?? handshake.Response.token,

                            expires_in = handshake.Response.ttl
                        });

                    clm.RegisterServiceEndpoint(
                        new HandshakeServiceBinding
                        {
                            service = binding.service,

                            endpoint = uri.ToString()
                        });
                }
                else
                {
                    Warning(true, $"W4655-11: service endpoint {ep.Quote()} not accepted.");
                }

                // The count includes rejected endpoints, so the returned number is the bindings
                // seen, not the tokens registered.
                result++;
            }

            if (result == 0)
            {
                Warning(true, $"M4668-07: handshake did not receive any service-endpoint(s).");           
            }

            return result;
        }
    }
}
