/*
 * Obtains and caches an access token for one network address. The first read of Token runs an
 * authentication operation with the ticket's client certificate through the parent's client node,
 * and every later read shares that task.
 */
using System;
using System.Threading.Tasks;
using BRIVOTEC.Contingent;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using Common;
using BRIVOTEC.Consensus.Client;
using BRIVOTEC.Consensus.Client.Operations;
using System.Security.Cryptography.X509Certificates;

namespace CUBE4744
{
    internal class TokenEntry
    {
        private readonly Lazy<Task<byte[]>> _token;

        public NetworkAddress Address { get; }

        protected X509Certificate2 ClientCertificate { get { return Ticket.ClientCertificate; } }
    
        protected CUBE4744ContingentEntry Parent { get; }

        public IContingentAccessTicket Ticket { get; }

        public Task<byte[]> Token { get { return _token.Value; } }
        
        public byte[] CurrentToken
        {
            // Never starts authentication; returns null until the token task has completed without
            // a fault.
            get { return _token.IsValueCreated && _token.Value.IsCompleted && !_token.Value.IsFaulted ? _token.Value.Result : null; }
        }

        public TokenEntry(CUBE4744ContingentEntry parent, IContingentAccessTicket ticket, NetworkAddress address)
        {
            Ticket = ticket;
            Address = address;
            Parent = parent;

            _token = new Lazy<Task<byte[]>>(ValidateToken);
        }

        private async Task<byte[]> ValidateToken()
        {
            AuthOperation authenticate = new AuthOperation(new ClientSecurityContext(ClientCertificate));
            authenticate.TicketExisting = Ticket;

            authenticate.Destination = Address;

            // Waits for the parent's client node before sending the request to Address.
            IContingentClientNode node = await Parent.ClientNode;

            await node.Execute(authenticate);

            return authenticate.TokenReceived.AccessToken;
        }
    }
}
