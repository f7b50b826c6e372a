/*
 * Signs a ticket through the principal's signer service. The key ID names the signer, and the DSA
 * signature covers GetToBeSigned, which the validator recomputes and checks.
 */
using Common;
using Security.Interfaces;

namespace Security.Tickets
{
    public class TicketSigner: TicketOperation
    {
        protected Security.Interfaces.Principals.IPrincipalSigner Signer { get; }

        public TicketSigner(ISecurityPrincipal signer)
        { 
            Signer = signer.GetService<Security.Interfaces.Principals.IPrincipalSigner>();
        }

        public TicketSignature Sign(ITicket ticket)
        {
            return new TicketSignature
            { 
                Signer = this.Signer.KeyID, 
                VerifyData = Signer.CalculateDSASignature(GetToBeSigned(ticket))
            };
        }
    }
}
