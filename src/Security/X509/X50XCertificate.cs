/*
 * Provides a base certificate type and a default validation handler. X50XCertificate's Load and
 * Create both wrap native data in a CapiCertificate. X50XDefaultStandaloneValidation accepts a
 * certificate only when the TLS policy check reported no errors. It logs a refusal only when the
 * status for that certificate differs from the one last seen, using a cache shared by all
 * instances. X50XValidationEventArgs carries the certificate, chain and errors in and the Accepted
 * decision out.
 */
using Common;
using Security.Interfaces;
using Security.X500;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.X509
{
    public abstract class X50XCertificate : ToBeSigned, IX509Certificate
    {
        public abstract object Algorithm { get; }
        /// <summary>
        /// UPN and QualifiedName both just return Name.
        /// </summary>
        public string UPN { get => Name; }
        public string QualifiedName { get => Name; }
        public abstract string Name { get; }
        public abstract byte[] CertificateID { get; }
        public abstract AsymmetricAlgorithm PrivateKey { get; }
        public abstract X509Certificate2 Native { get; }
        public virtual object NativeObject => Native;
        public virtual string DisplayName => Name;
        public virtual object Kind => null;
        public abstract string CertHashString { get; }
        public abstract bool IsValid { get; }
        public abstract bool IsSelfSigned { get; }

        public abstract void SetPrivateKey(AsymmetricAlgorithm alg);

        public static X50XCertificate Load(byte[] data)
        {
            return new CapiCertificate(data);
        }

        public static X50XCertificate Create(object obj)
        {
            X50XCertificate cert;

            // Only an X509Certificate2 is accepted; any other object, null included, throws
            // ArgumentException.
            if (obj is X509Certificate2 nativecert) 
                cert = new CapiCertificate(nativecert);

            else
                throw new ArgumentException($"E4279-05: no way to create [Certificate] from [{obj}].");

            return cert;
        }

        public object GetService(Type serviceType)
        {
            throw new NotImplementedException();
        }

        public Key[] Validate(IServiceProvider principal)
        {
            throw new NotImplementedException();
        }

        public byte[] GetBytes()
        {
            // Returns the native certificate's encoded bytes, so the output follows Native, not
            // the ToBeSigned fields.
            return Native.RawData;
        }
    }

    internal class X50XDefaultStandaloneValidation
    {
        /// <summary>
        /// Maps a certificate tag to the last policy errors seen for it. The map is static and
        /// locked, so all instances and threads share one status history.
        /// </summary>
        private static Dictionary<string, SslPolicyErrors> _statuscache = new Dictionary<string, SslPolicyErrors>();

        public void ValidateCertificate(object sender, X50XValidationEventArgs args)
        {
            bool nw;
            X509Certificate certificate = args.Native;
            // The status is recorded even for an accepted certificate, so a failure after a
            // success counts as a change and is logged.
            nw = ReportCertificateStatus(certificate, args.PolicyErrors);

            // Any policy error leaves Accepted as it was; this handler never sets it to false.
            if (args.PolicyErrors == SslPolicyErrors.None)
            {
                args.Accepted = true;
            }
            else
            {
                HttpWebRequest httpWebRequest;

                httpWebRequest = sender as HttpWebRequest;

                // A sender that is an HttpWebRequest gets a detailed entry with the request URI,
                // host and stack trace; any other sender gets a shorter restrained message.
                if (httpWebRequest != null)
                {
                    if (nw)
                        Log.CreateDebug().WithSeverity(LogSeverity.warning).WithHeader($"R2810-01: default validator did not accept certificate ({GetTag(certificate)}).").WithData($"PolicyErrors: {args.PolicyErrors.ToString()}").WithData($"RequestUri: {httpWebRequest.RequestUri?.ToString()}").WithData($"Host: {httpWebRequest.Host}").WithStackTrace().Submit();
                }
                else
                {
                    if (nw)
                        Log.Restraint("R2617-02: certificate {0} was not accepted [{1}] by [{2}].", args.Native.Subject.Quote(), args.PolicyErrors, sender);
                }
            }
        }

        private static string GetTag(X509Certificate certificate)
        {
            // Joins the subject with the first 8 characters of the hash string, so two
            // certificates with the same subject are told apart.
            return certificate.Subject + ", " + certificate.GetCertHashString().Substring(0, 8);
        }

        private bool ReportCertificateStatus(X509Certificate certificate, SslPolicyErrors snew)
        {
            bool did;
            SslPolicyErrors sold;
            string tag;
            tag = GetTag(certificate);

            // Returns true when the tag is new or its errors changed. For example,
            // RemoteCertificateNameMismatch twice gives true then false, and a later None followed
            // by the mismatch gives true again.
            lock (_statuscache)
            {
                if (!_statuscache.TryGetValue(tag, out sold))
                {
                    _statuscache.Add(tag, snew);
                    did = true;
                }
                else if (sold != snew)
                {
                    _statuscache[tag] = snew;
                    did = true;
                }
                else
                {
                    did = false;
                }
            }

            return did;
        }
    }

    public class X50XValidationEventArgs
    {
        /// <summary>
        /// Set by the handler; the default handler sets it to true only when the policy check
        /// passed.
        /// </summary>
        public bool Accepted;
        public X50XCertificate Certificate;
        public X509Certificate Native;
        public X509Chain Chain;
        public SslPolicyErrors PolicyErrors;
    }
}
