/*
 * Reads the class constraint from the last certificate in an ECIC chain and maps it to
 * ECICertificateClass. A last certificate with no class constraint yields unspecified, and one
 * with several constraints or an identifier that does not parse is rejected with
 * CertificateFormatException.
 */
using Common;
using Security.ECIC.Elements;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Certificates;
using System;
using System.Linq;

namespace Security.Extensions
{
    public static class IECICertificateExtensions
    {
        public static ECICertificateClass GetCertificateClass(this IECICertificate ecic)
        {
            var cert = ecic.Chain.Last();
            // Enumerating by hand stops after a second match, so zero, one and several constraints
            // are told apart without scanning the rest.
            using (var en = cert.Constraints.OfType<ClassConstraint>().GetEnumerator())
            {
                if (!en.MoveNext()) return ECICertificateClass.unspecified;
                var cc = en.Current;
                if (en.MoveNext()) throw new CertificateFormatException($"E2392-03: trust certificate malformed, found multiple class-constraints.");
                if (!Enum.TryParse<ECICertificateClass>(cc.ClassIdentifier, out var cl)) throw new CertificateFormatException($"E2392-04: trust certificate malformed, class-constraint {cc.ClassIdentifier.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
                return cl;
            }
        }
    }
}
