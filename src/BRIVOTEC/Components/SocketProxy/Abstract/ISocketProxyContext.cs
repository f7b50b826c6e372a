/*
 * A disposable proxy context that enumerates its relay streams as plain objects.
 */
using System;
using System.Collections.Generic;

namespace BRIVOTEC.Components.SocketProxy.Abstract
{
    public interface ISocketProxyContext : IDisposable
    {
        IEnumerable<object> GetRelayStreams();
    }
}
