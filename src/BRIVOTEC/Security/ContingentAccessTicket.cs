using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Exceptions;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// A decoded access ticket. It is valid once every signature was validated against the
    /// signers' certificates (or when it was made here, for the client certificate given).
    /// </summary>
    public class ContingentAccessTicket : IContingentAccessTicket
    {
        public X509Certificate2 ClientCertificate { get; set; }

        public string ContingentName { get; set; }

        public DateTime CreatedTime { get; set; }

        public string[] GroupNames { get; set; }

        public Exception Error { get; private set; }

        /// <summary>
        /// True when the signatures were validated, or when the ticket was decoded for a client
        /// certificate of its own (its signatures are not checked then).
        /// </summary>
        public bool IsValid => Error == null && (WasValidated || ClientCertificate != null);

        public bool WasValidated { get; private set; }

        public AccessTicketSignature[] Signatures { get; set; }

        public byte[] TicketKey { get; set; }

        public CUBEPublicKeyInfo UserKey { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// Checks every signature; a failure or a missing signer certificate leaves the ticket
        /// invalid, with the reason in Error.
        /// </summary>
        public bool ValidateSignatures(Func<string, X509Certificate2> certlookup)
        {
            try
            {
                var tbs = AccessTicketManager.GetTicketTbs(this).ToList();
                if (Signatures == null || Signatures.Length == 0)
                {
                    throw new AccessTicketException("E4761-20: access ticket has no signature.");
                }
                foreach (var signature in Signatures)
                {
                    if (!AccessTicketManager.ValidateSignature(tbs, signature, certlookup))
                    {
                        throw new AccessTicketException("E4761-21: access ticket signature was not valid.");
                    }
                }
                Error = null;
                WasValidated = true;
            }
            catch (Exception x)
            {
                Error = x;
                WasValidated = false;
            }
            return WasValidated;
        }

        public override string ToString() => GetType().Name + "(" + ContingentName + "," + UserName + ")";
    }
}
