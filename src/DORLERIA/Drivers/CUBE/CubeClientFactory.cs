/*
 * Builds a repository client from a location string and picks the transport by URI scheme. The
 * http, https, ws and wss schemes get a CubeHttpClient set up with the raw location, the WebSocket
 * flag and the security context. The cube scheme gets its client from the
 * CUBE4744ContingentManager singleton, keyed by URI and certificate. Any other scheme throws
 * NotSupportedException.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

using DRATAVEL;
using DRATAVEL.Network;
using DRATAVEL.Security;

using Common;

using DORLERIA.Security;
using DORLERIA.Drivers.CUBE;
using DORLERIA.Drivers.CUBE.Abstract;

using Security.Context;

using CUBE4744;

namespace DORLERIA.Drivers.CUBE
{
    // M4627-05
    public static class CubeClientFactory
    {
        public static ICUBE4365Client CreateClient(
            string location,
            ISecurityContext security,
            bool useWebSocket,
            IAccessTokenFactory? tokenfactory)
        {
            Uri uri;
            ICUBE4365Client rc;

            // Only absolute URIs pass; a relative or malformed location throws ArgumentException
            // before any scheme is looked at.
            if (!Uri.TryCreate(location, UriKind.Absolute, out uri))
                throw new ArgumentException("E4775-09: DORLERIA repository URI "+location.Quote()+" was not accepted.");

            switch (uri.Scheme)
            {
                case "http":
                case "https":
                case "ws":
                case "wss":
                    // The original string, not the parsed Uri, is passed on, so the HTTP client
                    // sees the location exactly as it was configured.
                    rc= CreateHttpClient(location, security, useWebSocket, tokenfactory);
                    break;
                case "cube":
                    rc= CreateCubeNetClient(uri, security);
                    break;
                default:
                    throw new NotSupportedException("E4775-10: DORLERIA repository scheme "+uri.Scheme.Quote()+" was not supported.");
            }

            return rc;
        }

        private static ICUBE4365Client CreateHttpClient(
            string location,
            ISecurityContext security,
            bool useWebSocket,
            IAccessTokenFactory? tokenfactory)
        {
            var rc= new CubeHttpClient();
            rc.Location= location;
            rc.UseWebSocket= useWebSocket;

            rc.Credential= security;

            return rc;
        }

        private static ICUBE4365Client CreateCubeNetClient(Uri uri, ISecurityContext security)
        {
            X509Certificate2? certificate;
            ICUBE4365Client rc;

            certificate= (security!=null) ? security.GetX509Certificate2() : default;
            // This blocks on the asynchronous lookup through Result; a null security context makes
            // the lookup use a null certificate.
            rc= CUBE4744ContingentManager.Instance.GetClient(uri.ToString(), certificate).Result;
            // the location its records name (a publication's repository), as the HTTP client's
            rc.Location= uri.ToString();

            return rc;
        }
    }
}
