/*
 * Event data for obtaining a contingent access ticket; every member is a public field that the
 * raiser and its handlers read and write directly.
 */
using BRIVOTEC.Security;
using System;
using Common;

namespace BRIVOTEC.Consensus.Client.Events
{
    public class ContingentTicketEventArgs : EventArgs
    {
        public string ContingentName;
        public IClientSecurityContext Security;
        public IContingentAccessTicket Ticket;
        public Action<IContingentAccessTicket, Exception> CompletionCallback;
        public Boolean IsPending;
    }
}
