/*
 * Requests a certificate for an RSA key, checks the chain that comes back and returns it with the
 * key attached to the issued certificate. Callers set the access token, key, location and user
 * name as properties, and add extensions and service names through the chainable With methods.
 * Execute checks the key, builds the subject, and passes the client, subject and key to
 * RequestCertificate, which builds and sends the signed request. It then passes the returned
 * collection through ValidateCertificateIssued, checks the leaf subject again and puts a
 * key-bearing copy of the leaf in the first slot.
 */
namespace DORLERIA.Security
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;
    using Common;
    using Common.Collections;
    using Common.Stateful;
    public class P4671CertificateRequest: StatefulObject
    {
        public string AccessToken { get; set; }
        public System.Security.Cryptography.RSA PrivateKey { get; set; }
        public Uri Location { get; set; }
        public string UserName { get; set; }
        public List<X509Extension> Extensions { get; }
        /// <summary>
        /// Names gathered here go into one service-names extension, which RequestCertificate adds
        /// before every entry of Extensions.
        /// </summary>
        public OrderedSet<string> ServiceNames { get; }
        public P4671CertificateRequest()
        { 
            Extensions = new List<X509Extension>();
            ServiceNames = new OrderedSet<string>();
        }
        /// <summary>
        /// Throws ApplicationException when the condition is false; a null message falls back to
        /// the generic missing-argument text.
        /// </summary>
        private void CheckArgument(bool condition, string? message)
        {
            if (!condition)
            {
                throw new ApplicationException(message ?? "E4990-03: argument missing.");
            }
        }
        public P4671CertificateRequest WithExtension(X509Extension argument)
        {
            Extensions.Add(argument);
            return this;
        }
        /// <summary>
        /// A null repository is ignored; each non-null call adds its own repository-locations
        /// extension with a single location.
        /// </summary>
        public P4671CertificateRequest WithRepository(string? repository)
        {
            if (repository != null)
            {
                Extensions.Add(DigidCertificateRequestAttribute.CreateRepositoryLocations(new[] { repository }));
            }
            return this;
        }
        /// <summary>
        /// Accepts a single array or loose arguments, such as WithServiceNames("a", "b"); a null
        /// array is ignored.
        /// </summary>
        public P4671CertificateRequest WithServiceNames(params string[]? names)
        {
            if (names != null) ServiceNames.AddRange(names);
            return this;
        }
        public async Task<X509Certificate2Collection> Execute()
        {
            var key = PrivateKey;
            // A missing key fails here, before any client is created or any request is sent.
            CheckArgument(key != null, "E4990-04: private key argument required.");
            // UserName is joined to the "CN=" prefix as given, so "alice" yields the subject
            // CN=alice.
            var name = new X500DistinguishedName("CN="+UserName, X500DistinguishedNameFlags.UseUTF8Encoding);
            using P4671AuthorityClient client = new P4671AuthorityClient();
            client.AccessToken = AccessToken;
            {
                client.AccessToken = AccessToken;
                client.Location = Location;
                Trace(true, "M4680-08: certificate request at  " + Location.ToString().Quote() + " ...");
                var certcol = await RequestCertificate(client, name, key);
                certcol = ValidateCertificateIssued(certcol, name);
                // The collection now holds the validated path, so its first element is the
                // certificate whose subject was already checked.
                var usercert = certcol.Cast<X509Certificate2>().First();
                if (usercert.Subject != name.Format(false))
                {
                    throw new ApplicationException("E4680-26: certificate subject mismatch: expected " + name.Format(false) + ", got " + usercert.Subject.Quote() + ".");
                }
                // CopyWithPrivateKey returns a new instance that holds the key; the certificate in
                // the collection does not.
                usercert = usercert.CopyWithPrivateKey(key);
                // Putting the copy in slot 0 hands callers the key-bearing leaf followed by the
                // rest of the chain.
                certcol[0] = usercert;
                return certcol;
            }
        }
        /// <summary>
        /// Builds the request outside the async method, so no field of its state machine has the request's type
        /// (a runtime without CertificateRequest then still loads this class).
        /// </summary>
        private Task<X509Certificate2Collection> RequestCertificate(P4671AuthorityClient client, X500DistinguishedName name, System.Security.Cryptography.RSA key)
        {
            var certreq = new System.Security.Cryptography.X509Certificates.CertificateRequest(name, key, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            // The service-names extension is added only when at least one name was collected.
            if (ServiceNames.Any())
            {
                certreq.CertificateExtensions.Add(DigidCertificateRequestAttribute.CreateServiceNames(ServiceNames.ToArray()));
            }
            foreach (var ext in Extensions)
            {
                certreq.CertificateExtensions.Add(ext);
            }
            // The task is returned without awaiting, and Execute awaits it.
            return client.RequestCertificate(certreq);
        }
        private X509Certificate2Collection ValidateCertificateIssued(X509Certificate2Collection certcol, X500DistinguishedName subject)
        {
            // The chain is built from the shared root set and the certificates the authority
            // returned.
            IChainValidator validator = new PfxChainValidator(PfxRootCertificates.Instance, certcol);
            if (!validator.Build())
            {
                Warning(true, "W5058-05: certificate chain validation failed.");
                throw new ApplicationException("E5058-05: certificate chain validation failed.");
            }
            var chain = validator.CertificateChain;
            // The first chain element is taken as the issued certificate and must carry the
            // requested subject.
            var cert = chain.First();
            var expect = subject.Format(false);            
            var path = new X509Certificate2Collection(chain);
            if (cert.Subject != expect)
            {
                // The warning logs both the collection as received and the built path, so a
                // mismatch can be traced.
                Log.CreateWarning().WithHeader("E4812-08: certificate subject mismatch: expected " + expect.Quote() + ", got " + cert.Subject.Quote() + ":").WithData(certcol.ToDebugString()).WithData(path.ToDebugString()).Submit();
                throw new ApplicationException("E4812-08: certificate subject mismatch.");
            }
            // Logs subjects in chain order, for example CN=alice <- CN=Issuing <- CN=Root.
            Trace(true, "M4707-13: credential certificate list: " + String.Join(" <- ", chain.Select(c => c.Subject)));
            // Callers receive a new collection in chain order, not the collection the authority
            // sent.
            return path;
        }
    }
}
