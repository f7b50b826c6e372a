/*
 * Checks the signatures on a ticket against the same signed bytes that TicketSigner used. Signer
 * principals come first from certificates carried in the ticket, loaded through the Load callback
 * and keyed by KeyID. Otherwise they come through the Resolve callback, and each resolved
 * principal is cached in the lookup. A missing, empty or failing signature list ends in a
 * SecurityValidationException.
 */
using Common;
using Security.Exceptions;
using Security.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Security.Tickets
{
    public class TicketValidator : TicketOperation
    {
        readonly IServiceProvider _sp;

        public Func<string, byte[], ISecurityPrincipal> Load { set; get; }
        public Func<string, ISecurityPrincipal> Resolve { set; get; }

        public  TicketValidator(IServiceProvider sp)
        {
            _sp = sp;
        
        }

        public void Validate(ITicket ticket)
        {
            var slist =
                ticket.Signatures??
                throw new SecurityValidationException("Error E2043-04: ticket does not contain any signatures.") ;

            // A present but empty signature list is rejected exactly like a missing one.
            if(!slist.Any())
            {
                throw new SecurityValidationException("Error E2043-04: ticket does not contain any signatures.");
            }

            IEnumerable<ISecurityPrincipal> certificates;

            Dictionary<string, ISecurityPrincipal> lookup;

            if (ticket.Certificates != null)
            {
                certificates = ticket.Certificates.Select(c => LoadCertificate(c));

                // ToDictionary loads every certificate immediately and throws if two certificates
                // share a KeyID.
                lookup = certificates.ToDictionary(e => e.KeyID);
            }
            else
                lookup = new Dictionary<string, ISecurityPrincipal>();

            var tbs = GetToBeSigned(ticket);

            var result = 
                slist
                .Select(s=>ValidateSignature(tbs,lookup,s));

            // Any evaluates the lazy query one signature at a time and stops at the first failure,
            // so signers after it are neither resolved nor verified.
            if (result.Any(r => !r))
            {
                throw new Security.Exceptions.SecurityValidationException("Error E2043-05: ticket signature validation.");
            }
        }

        bool ValidateSignature(byte[] m, Dictionary<string,ISecurityPrincipal> lookup, TicketSignature s)
        {
            bool r;

            // A signer not found among the certificates is resolved once and added to the lookup,
            // so a repeated signer reuses the same principal.
            if(!lookup.TryGetValue(s.Signer, out var v))
            {
                v = ResolvePrincipalByKeyID(s.Signer);
                lookup.Add(s.Signer, v);
            }

            v.GetService<Security.Interfaces.Principals.IPrincipalSigner>(out var signer);
            
            r = signer.VerifyDSASignature(m, s.VerifyData);

            return r;
        }

        ISecurityPrincipal LoadCertificate(TicketCertificate c)
        {
            if (Load == null)
            {
                throw new NotSupportedException("Error E2043-06: callback property [Load] is not set.");
            }

            return Load(c.ContentType, c.Content);
        }

        ISecurityPrincipal ResolvePrincipalByKeyID(string signer)
        {
            if (Resolve == null)
            {
                throw new NotSupportedException("Error E2043-07: callback property [Resolve] is not set.");
            }

            return Resolve(signer);
        }
    }
}
