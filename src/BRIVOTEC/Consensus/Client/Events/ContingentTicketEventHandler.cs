/*
 * Declares the delegate for events that carry ContingentTicketEventArgs.
 */
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Consensus.Client.Events
{
    public delegate void ContingentTicketEventHandler(object sender, ContingentTicketEventArgs e);
}
