/*
 * Provides the Communication assembly's list of types through Common.ITypeSet, and keeps a second,
 * private list of HTTP handler and session types. GetTypes is an iterator. Each time a caller
 * enumerates it, the yield statements run again from the top, so callers always see the same fixed
 * order. The sequence mixes interfaces with concrete classes from the client, server, diagnostics
 * and monitoring namespaces. Nothing in the file removes repeats, so the same type can come back
 * more than once.
 */
using Common;
using Communication.Interfaces;
using Communication.Interfaces.Mail;
using System;
using System.Collections.Generic;

namespace Communication
{
    /// <summary>
    /// Exposes the type list through GetTypes. Nothing in the class holds state, so any number of
    /// enumerations can run side by side.
    /// </summary>
    public class CommunicationTypeSet : Common.ITypeSet
    {
        /// <summary>
        /// Nothing runs when the method is called. Each yield executes only as the caller's
        /// enumeration advances, so stopping early leaves the later types unproduced.
        /// </summary>
        public IEnumerable<Type> GetTypes()
        {
            yield return typeof(ISessionManager);
            yield return typeof(IFileSystemBinding);
            yield return typeof(IWebDAVHttpHandler);
            yield return typeof(IMailMessage);
            yield return typeof(IMailBoxSession);
            yield return typeof(ICORSWebHandlerSupport);
            yield return typeof(IOAuthConfiguration);
            yield return typeof(IOAuth2ServiceProfile);
            yield return typeof(ICORSWebHandlerSupport);
            yield return typeof(IMailRouter);
            yield return typeof(IMailAuthenticationManager);
            yield return typeof(IWebServerManager);
            yield return typeof(UpnpServiceDescriptor);
            yield return typeof(UpnpNetworkStatus);
            yield return typeof(ICookieWebSessionBinder);
            yield return typeof(ISessionDataSerializer);
            yield return typeof(IAuthenticationPrincipalSession);
            yield return typeof(IApplicationAuthenticationSettings);
            yield return typeof(IHttpResponseFormatter);
            yield return typeof(IDnsResolver);
            yield return typeof(IUserAgentQualifier);
            yield return typeof(IServerServiceControl);
            yield return typeof(IServerSessionObject);
            yield return typeof(IServerSessionControl);
            yield return typeof(HttpVirtualPath);
            yield return typeof(Communication.Client.HTTP.WebRequestFactory);
            yield return typeof(Communication.Client.HTTP.WebClient);
            yield return typeof(Communication.Client.POP3.Pop3Client);
            yield return typeof(Communication.Client.SMTP.SmtpClient);
            yield return typeof(MailBoxFolderName);
            yield return typeof(NetworkClientValidationEventArgs);
            yield return typeof(INetworkServer);
            yield return typeof(Communication.Client.DNS.HostsFileManipulator);
            yield return typeof(IFrontendProxy);
            yield return typeof(Communication.Diagnostics.DAVHandlerTraceFlag);
            yield return typeof(Communication.Diagnostics.HttpServerTraceFlag);
            yield return typeof(WebSessionSettings);
            yield return typeof(Communication.Diagnostics.DnsTraceFlag);
            yield return typeof(Communication.Client.DNS.DnsManager);
            yield return typeof(Communication.Client.DNS.HostsFileEmulator);
            yield return typeof(Communication.Client.DNS.HostsFileManipulator);
            yield return typeof(Communication.Monitoring.CommunicationMonitor);
            yield return typeof(Communication.Client.UDP.IUdpSocketClient);
            yield return typeof(Communication.Client.UDP.UdpSocketClientAR);
            yield return typeof(Communication.Client.UDP.UdpSocketClientAsync);
            yield return typeof(SessionType);
            yield return typeof(SessionManifest);
            yield return typeof(Communication.Server.DIGID.Messages.HandshakeRequest);
            yield return typeof(Communication.Server.DIGID.Messages.HandshakeResponse);
            yield return typeof(INetworkClientMonitor);
        }
    }

    /// <summary>
    /// Holds its type list in a static readonly array. The array is built once by the type
    /// initializer and is not exposed through ITypeSet.
    /// </summary>
    class HttpCommunicationTypeSet
    {
        static readonly Type[] _types = 
        {
            typeof(IWebHandlerProcessSession),
            typeof(IHttpHandler),
            typeof(IWebHandlerWithSessionSupport),
            typeof(HttpVirtualPath),
            typeof(Communication.Server.HTTP.SessionDataSerializer),
            typeof(Communication.Exceptions.WebSessionAuthenticationException),
        };
    }
}
