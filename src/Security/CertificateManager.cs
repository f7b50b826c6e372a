/*
 * Validates certificates in two ways. CheckCertificate adapts the TLS remote-certificate callback
 * signature to a replaceable static handler. ValidateCertificate checks a parsed X50X
 * certificate's extended key usage and name against an expected intent and host. The static
 * constructor installs the default standalone validator's method as the handler, and callers may
 * overwrite ValidateCallback later.
 */
using Common;
using Security.X509;
using Security.X509.Extensions;
using Serialization.BER;
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Security
{
    public static class CertificateManager
    {
        private static readonly X50XDefaultStandaloneValidation DefaultValidator;

        static CertificateManager()
        {
            DefaultValidator = new X50XDefaultStandaloneValidation();
            // Because this runs in the static constructor, ValidateCallback is set before any
            // member is used; if it is later set to null, CheckCertificate rejects every
            // certificate.
            ValidateCallback = DefaultValidator.ValidateCertificate;
        }
        public static X50XValidationEventHandler ValidateCallback;
        public static bool CheckCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            var accepted = false;
            // Only X509Certificate2 instances reach the handler; any other certificate type leaves
            // accepted false.
            if (certificate is X509Certificate2 c)
            {
                X50XValidationEventArgs cea = new X50XValidationEventArgs();
                cea.PolicyErrors = errors;
                cea.Native = c;
                cea.Chain = chain;
                ValidateCallback?.Invoke(sender, cea);
                // The handler reports its decision only through the Accepted flag on the event
                // args.
                accepted = cea.Accepted;
            }
            return accepted;
        }
        public static bool ValidateCertificate(ICertificate certificate, ObjectIdentifier intent, String name)
        {
            var accepted = true;
            if (certificate is X50XCertificate c)
            {
                // Both checks run and are AND-ed, so either failing gives false; a non-X50X
                // certificate throws instead of returning false.
                accepted &= ValidateEKU(c, intent);
                accepted &= ValidateName(c, name);
            }
            else throw new NotSupportedException($"E3350-02: certificate manager argument [{certificate}] was not accepted.");
            return accepted;
        }
        private static bool ValidateEKU(X50XCertificate c, ObjectIdentifier intent)
        {
            bool ok;
            // A certificate without an EKU extension passes for any intent; with one, the intent
            // must equal one of its listed OIDs.
            if (c.Extensions.OfType<ExtendedKeyUsageExtension>().FirstOrDefault() is ExtendedKeyUsageExtension e) ok = e.OIDs.Where(o => intent == o).Any();
            else ok = true;

            return ok;
        }
        private static bool ValidateName(X50XCertificate c, String name)
        {
            bool accepted;
            var fromcert = c.Name;
            // A plain host name must match exactly, ignoring case. A name starting with '*.' is
            // turned into a wildcard pattern and tested against name. Any other certificate name
            // throws rather than returning false.
            if (Common.NameValidation.ValidateHostName(fromcert)) accepted = fromcert.Equals(name, StringComparison.InvariantCultureIgnoreCase);
            else if (fromcert.StartsWith("*."))
            {
                var wildcard = Common.WildcardFactory.BuildWildcards(fromcert);
                accepted = wildcard.IsMatch(name);
            }
            // All DN entries has to be real host names.
            else throw new ArgumentException($"E2614-35: name {fromcert.Quote()} was not accepted.");

            return accepted;
        }
    }
}
