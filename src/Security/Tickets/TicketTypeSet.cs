/*
 * Yields the ticket name, group membership, signature, certificate and service ticket types as one
 * ITypeSet, in a fixed order of eight types.
 */
using Common;
using System;
using System.Collections.Generic;

namespace Security.Tickets
{
    public class TicketTypeSet : Common.ITypeSet
    {
        public IEnumerable<Type> GetTypes()
        {
            yield return typeof(AuthenticatedName);
            yield return typeof(AnonymousName);
            yield return typeof(AuthenticatedAnonymousName);
            yield return typeof(AuthenticatedTrustedName);
            yield return typeof(GroupMembership);
            yield return typeof(TicketSignature);
            yield return typeof(TicketCertificate);
            yield return typeof(ServiceTicket);
        }
    }
}
