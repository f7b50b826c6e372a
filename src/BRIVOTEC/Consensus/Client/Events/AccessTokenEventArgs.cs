/*
 * Carries an access-token request for one network address to event handlers. Address and Ticket
 * are read-only after construction, while Security, Token, CompletionCallback and IsPending are
 * open for handlers to set.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using Common;
using System;

namespace BRIVOTEC.Consensus.Client.Events
{
    public class AccessTokenEventArgs : EventArgs
    {
        public NetworkAddress Address { get; private set; }

        public IClientSecurityContext Security;

        public IContingentAccessTicket Ticket { get; private set; }

        public byte[] Token { get; set; }

        public Action<byte[], Exception> CompletionCallback;

        public Boolean IsPending;

        internal AccessTokenEventArgs(IClientSecurityContext security, IContingentAccessTicket ticket, NetworkAddress address)
        {
            this.Address = address;
            this.Security = security;
            this.Ticket = ticket;
        }
    }
}
