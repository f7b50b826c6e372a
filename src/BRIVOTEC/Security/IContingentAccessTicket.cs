/*
 * Contract for an access ticket to a contingent. It carries the client certificate, contingent and
 * group names, creation time, signatures, ticket key, user key and user name, plus validity flags
 * and an error. ValidateSignatures takes a lookup from a string to a certificate, so the caller
 * decides how signer certificates are found.
 */
using BRIVOTEC.Security.Data;
using System;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security
{
    public interface IContingentAccessTicket
    {
        X509Certificate2 ClientCertificate { get; }

        string ContingentName { get; }

        DateTime CreatedTime { get; }

        string[] GroupNames { get; }

        Exception Error { get; }

        bool IsValid { get; }

        bool WasValidated { get; }

        AccessTicketSignature[] Signatures { get; }

        byte[] TicketKey { get; }

        Abstract.CUBEPublicKeyInfo UserKey { get; }

        string UserName { get; }

        bool ValidateSignatures(Func<String, X509Certificate2> certlookup);
    }
}
