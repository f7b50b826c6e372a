/*
 * Carries the settings for one connection: target address, user name, bearer token, token factory,
 * client certificates and a validation callback. ClientWebSocket reads Location, AccessToken,
 * TokenFactory and Certificates from it.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Communication.Client.WebSocket
{
    public class WebSocketConnectParameters
    {
        public string                                   Location;
        public string                                   UserName;
        public string                                   AccessToken;
        /// <summary>
        /// Awaited only when AccessToken is null and certificates are present but TLS did not
        /// authenticate the client.
        /// </summary>
        public Func<Task<string>>                       TokenFactory;
        public X509Certificate2Collection               Certificates;
        public RemoteCertificateValidationCallback      CertificateValidator;
    }
}
