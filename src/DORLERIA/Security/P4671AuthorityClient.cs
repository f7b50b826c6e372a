    /*
     * An HTTP client for a domain's authority endpoint at Location. A GET with a domain query
     * returns the authority certificate, and adding a kind returns raw domain manifest bytes.
     * RequestCertificate fetches the root CA certificate, posts a PKCS#10 signing request and
     * imports the issued certificates. Each call builds its own client through CreateHttpClient,
     * and both query methods need DomainName set.
     */
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;
    using System.Web;

    using DORLERIA.Exceptions;
    using DORLERIA.Manifest;
    using DORLERIA.Publications;
    using DORLERIA.Security.Abstract;
    using DORLERIA.Security.Collections;
    using DORLERIA.Security.Groups;

    using Common;

    using Security;
    using Security.Context;
    using Security.Interfaces;
    using Security.P4536;
    using Security.P4536.Data;

    using Serialization.BER;

namespace DORLERIA.Security
{
    /// <summary>
    /// Represents a client interface to authority host of a domain residing in 'http(s)://.../authority/' ingress.
    /// </summary>
    public class P4671AuthorityClient : DigidServiceClient
    {
        public P4671AuthorityClient()
        {
        }

        public string DomainName { get; set; } = default!;

        public async Task<X509Certificate2> GetAuthorityCertificate()
        {
            var qp = new System.Collections.Specialized.NameValueCollection();

            if (string.IsNullOrEmpty(DomainName))
            {
                throw new ArgumentNullException(nameof(DomainName));
            }

            qp["domain"] = DomainName;

            // A relative reference made of a query alone keeps the path of Location and replaces
            // only its query.
            var uri = new Uri(Location, "?" + UriConverter.EncodeQueryString(qp));
            var client = CreateHttpClient();
            var response = await client.GetAsync(uri);

            // A non-success status throws HttpRequestException before the body is read.
            response.EnsureSuccessStatusCode();

            var certdata = await response.Content.ReadAsByteArrayAsync();

            // An empty body counts as no certificate; otherwise a malformed body fails in the
            // X509Certificate2 constructor.
            if (certdata.Length == 0)
            {
                throw new System.IO.FileNotFoundException("E4673-02: authority certificate not received.");
            }

            var result = new X509Certificate2(certdata);

            return result;
        }

        public async Task<byte[]> GetDomainManifest(string kind)
        {
            var qp = new System.Collections.Specialized.NameValueCollection();

            if (string.IsNullOrEmpty(DomainName))
            {
                throw new ArgumentNullException(nameof(DomainName));
            }

            qp["domain"] = DomainName;
            qp["kind"] = kind;

            var uri = new Uri(Location, "?" + UriConverter.EncodeQueryString(qp));
            var client = CreateHttpClient();
            var response = await client.GetAsync(uri);

            response.EnsureSuccessStatusCode();

            // Unlike the certificate call, an empty body is returned as is.
            var result = await response.Content.ReadAsByteArrayAsync();

            return result;
        }

        // The request is encoded before the first await, so no state machine holds a
        // CertificateRequest (a type Mono lacks; holding it breaks type scans of the assembly).
        public Task<X509Certificate2Collection> RequestCertificate(CertificateRequest certreq)
            => RequestCertificate(certreq.CreateSigningRequest());

        async Task<X509Certificate2Collection> RequestCertificate(byte[] signingrequest)
        {
            // get root ca certificate:

            var client = CreateHttpClient();
            // A GET on Location with no query returns the root CA certificate.
            var response = await client.GetAsync(Location);
            
            response.EnsureSuccessStatusCode();

            var cacert = await response.Content.ReadAsByteArrayAsync();
            var rootca = new X509Certificate2(cacert);

            // Logs the CA subject and a readable dump of the request's BER structure, with Verbose
            // as the condition.
            Trace(Verbose, "M4681-06: certificate request at " + rootca.Subject.Quote() + ":", BERExtensions.ToPrettyString(BERNode.Parse(signingrequest)));

            // submit signing request:

            response = await client.PostAsync(Location, new ByteArrayContent(signingrequest));

            if (!response.IsSuccessStatusCode)
            {
                var message = await response.Content.ReadAsStringAsync();

                // An empty error body gives a message built from the status code; otherwise the
                // server's text follows the code.
                message = string.IsNullOrWhiteSpace(message) ? ("E4988-11: client certificate request status " + response.StatusCode.ToString() + ".") : ("E4988-11: client certificate request failed:\n- " + message);

                throw new CertificateRequestException(message);
            }

            var issued = await response.Content.ReadAsByteArrayAsync();
            var result = new X509Certificate2Collection();

            // The issued certificates are imported without a password, with any keys marked
            // exportable and persisted.
            result.Import(issued, null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            return result;
        }
    }
}
