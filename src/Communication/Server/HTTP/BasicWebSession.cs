using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Timers;

using HtmlAgilityPack;

using Common;
using Common.Stateful;

using Communication.Interfaces;
using Communication.Server.HTTP.Implementation.Session;

namespace Communication.Server.HTTP
{
    /// <summary>
    /// Plain session type; all behaviour comes from the base class with the given manager and id.
    /// </summary>
    public class BasicWebSession : WebSession0Z
    {
        //************************************************************************
        /**
        ** INITIALIZATION
        **/
        public BasicWebSession(IWebSessionManager manager, byte[] id) : base(manager, id) { }
    }
}
