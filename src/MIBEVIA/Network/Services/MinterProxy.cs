/*
 * Forwards join, melt and mint requests to one fixed service address through the client node owned
 * by the service manager. Each operation calls the generic Transact, which awaits the node's
 * Transact with the stored address and hands back the typed response.
 */
using MIBEVIA.Messages;
using BRIVOTEC.Network;
using System;
using System.Threading.Tasks;
using MIBEVIA.Network.Client;

namespace MIBEVIA.Network.Services
{
    internal class MinterProxy : IMinterService
    {
        private ClientServiceManager Manager { get; }
        public NetworkAddress ServiceAddress { get; }
        public MinterProxy(ClientServiceManager manager, NetworkAddress sa)
        {
            this.Manager = manager;
            this.ServiceAddress = sa;
        }

        public Task<JoinResponse> Join(JoinRequest request)
        {
            return this.Transact<JoinRequest, JoinResponse>(request);
        }

        public Task<MeltResponse> Melt(MeltRequest request)
        {
            return this.Transact<MeltRequest, MeltResponse>(request);
        }

        public Task<MintResponse> Mint(MintRequest request)
        {
            return this.Transact<MintRequest, MintResponse>(request);
        }

        /// <summary>
        /// Q and R pick the request and expected response types; a reply of another type is
        /// rejected inside the node's Transact, not here.
        /// </summary>
        public async Task<R> Transact<Q, R>(Q request)
            where Q : Messages.Abstract.ServiceRequest
            where R : Messages.Abstract.ServiceResponse
        {
            var response = await this.Manager.Node.Transact<Q, R>(request, this.ServiceAddress);
            return response;
        }
    }
}
