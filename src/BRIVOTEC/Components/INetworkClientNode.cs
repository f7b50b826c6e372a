/*
 * A network client node that connects asynchronously and exchanges an input stream for a result
 * stream; the service address is optional and defaults to null.
 */
using System.Threading.Tasks;

namespace BRIVOTEC.Components
{
    using QUASADEX.Commands;
    using QUASADEX.Commands.Workspace;
    using QUASADEX.Interfaces;
    using BRIVOTEC.Components.Security;
    using BRIVOTEC.Network;
    using global::Common;
    using System.IO;

    public interface INetworkClientNode
    {
        Task Connect();
        Task<Stream> TransactStream(Stream input, NetworkAddress serviceaddress = null);
    }
}
