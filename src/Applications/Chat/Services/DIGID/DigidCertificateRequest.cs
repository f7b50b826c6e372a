using Common;
using Common.Collections;
using Common.Stateful;
using DORLERIA.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Applications.Chat.Services.DIGID
{
    /// <summary>
    /// P4671 certificate requests
    /// </summary>
    public class DigidCertificateRequest : StatefulObject
    {
        /// <summary>
        /// Access token for the authority.
        /// </summary>
        public string AccessToken { get; set; }
        /// <summary>
        /// Private key to certify.
        /// </summary>
        public RSA PrivateKey { get; set; }
        /// <summary>
        /// Authority location to request the certificate from.
        /// </summary>
        public string AuthorityLocation { get; set; }
        /// <summary>
        /// User name requested for the certificate.
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// Extensions for 4671 requests.
        /// </summary>
        public List<X509Extension> Extensions { get; }
        /// <summary>
        /// Service names for 4671 authority requests.
        /// </summary>
        public OrderedSet<string> ServiceNames { get; }
        /// <summary>
        /// Construct an empty request.
        /// </summary>
        public DigidCertificateRequest()
        {
            this.Extensions = new List<X509Extension>();
            this.ServiceNames = new OrderedSet<string>();
        }
        /// <summary>
        /// Add a request attribute.
        /// </summary>
        /// <param name="argument"></param>
        /// <returns></returns>
        public DigidCertificateRequest WithExtension(X509Extension argument)
        {
            this.Extensions.Add(argument);
            return this;
        }
        /// <summary>
        /// Provide repository name.
        /// </summary>
        /// <param name="repository"></param>
        /// <returns></returns>
        public DigidCertificateRequest WithRepository(String repository)
        {
            if (repository != null) this.Extensions.Add(DigidCertificateRequestAttribute.CreateRepositoryLocations(new string[] { repository }));

            return this;
        }
        /// <summary>
        /// Add service names.
        /// </summary>
        /// <param name="names"></param>
        /// <returns></returns>
        public DigidCertificateRequest WithServiceNames(params string[] names)
        {
            if (names != null) this.ServiceNames.AddRange(names);

            return this;
        }
        /// <summary>
        /// Execute the request.
        /// </summary>
        /// <returns></returns>
        public async Task<X509Certificate2Collection> Execute()
        {
            RSA rsa = this.PrivateKey;
            // The subject holds only the common name, UTF-8 encoded; it is compared later against
            // both the chain leaf and the returned first certificate.
            X500DistinguishedName subject = new X500DistinguishedName("CN=" + this.UserName, X500DistinguishedNameFlags.UseUTF8Encoding);

            using (P4671AuthorityClient client = new P4671AuthorityClient())
            {
                client.AccessToken = this.AccessToken;

                // The request is built and sent by a local function, so the state machine keeps no
                // CertificateRequest (a type Mono lacks; holding one breaks type scans).
                Task<X509Certificate2Collection> Request()
                {
                CertificateRequest certreq = new CertificateRequest
                (
                    subject,
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1
                );
                // The service names extension is added only when at least one name was given, and
                // before the caller's extensions, so it keeps that position in the request.
                if (this.ServiceNames.Any())
                {
                    certreq.CertificateExtensions.Add
                    (
                        DigidCertificateRequestAttribute.CreateServiceNames(this.ServiceNames.ToArray())
                    );
                }
                foreach (var extension in this.Extensions)
                {
                    certreq.CertificateExtensions.Add(extension);
                }
                // An absent or relative authority location throws here, before any request is
                // sent.
                client.Location = new Uri(this.AuthorityLocation);
                client.AccessToken = this.AccessToken;

                Trace(true, "M4680-08: DIGID request certificate from " + client.Location.ToString().Quote() + " ...");

                return client.RequestCertificate(certreq);
                }
                X509Certificate2Collection certcol = await Request();

                // Verify that that the certificates entered is in fact signed by our chain.
                certcol = this.ValidateCertificateIssued(certcol, subject);

                // The first certificate of the validated chain is taken as the user certificate;
                // an empty chain throws from First.
                X509Certificate2 usercert = certcol.Cast<X509Certificate2>().First();
                if (usercert.Subject != subject.Format(false))
                {
                    throw new ApplicationException("E4680-26: certificate subject mismatch: expected " + subject.Format(false) + ", got " + usercert.Subject.Quote() + ".");
                }
                // Attach the private key so that is can be used for certificate functionality.
                usercert = usercert.CopyWithPrivateKey(rsa);
                // The copy replaces the entry at index 0 so callers get the key-bearing
                // certificate in its leaf position.
                certcol[0] = usercert;

                return certcol;
            }
        }
        private X509Certificate2Collection ValidateCertificateIssued(X509Certificate2Collection certcol, X500DistinguishedName subject)
        {
            // The chain is built from the returned collection itself, and the result is rebuilt
            // from the chain order, leaf first, so certificates outside the chain are dropped.
            IChainValidator chain = new PfxChainValidator(certcol);

            chain.Build();

            var node = chain.CertificateChain;

            X509Certificate entry = node.First();
            // The leaf of the chain must carry the requested subject; a certificate issued for
            // another name is rejected before the key is attached.
            if (entry.Subject != subject.Format(false))
            {
                throw new ApplicationException("E4812-08: certificate subject mismatch.");
            }
            this.Trace(true, "M4707-13: credential certificate list: " + node.Select(c => c.Subject).ToSeparatorList(" <- "));

            X509Certificate2Collection result = new X509Certificate2Collection(node);

            return result;
        }
    }
}
