/*
 * Obtains an access token from an authentication endpoint by proving possession of a client
 * certificate's RSA private key. Authenticate runs three HTTP exchanges against Location plus
 * "AUTH" in one loop. First comes a bare GET that must answer 401. Next is a POST carrying the
 * certificate set and a client-made random nonce, which must answer 202 with an encrypted secret.
 * Last is a GET carrying a verifier derived from the decrypted secret, which returns the
 * serialized token. A private context carries certificate, nonce and verifier between the steps.
 */
using C = Common;
using S = Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Security.Interfaces.KeyStores;
using Common;


namespace Security.OAuth
{
    public class WebAuthenticationClient : C.Stateful.StatefulObject
    {
        /// <summary>
        /// This is the base address; requests go to it combined with "AUTH".
        /// </summary>
        public string Location { get; }

        public WebAuthenticationClient(string location)
        {
            Location = location;
        }

        /// <summary>
        /// Sent as the first word of each Authorization header, before the base32 value.
        /// </summary>
        public string Scheme => "A4282-01";

        protected virtual bool ShowVerbose => C.ClassTrace.IsTraceEnabled(typeof(WebAuthenticationClient));

        /// <summary>
        /// IO tracing follows verbose tracing unless a subclass overrides it.
        /// </summary>
        protected virtual bool ShowIO => this.ShowVerbose;

        /// <summary>
        /// Holds the state for one Authenticate call. It is created fresh on each call, so nonces
        /// and verifiers do not carry over between calls.
        /// </summary>
        private class AuthenticationContext
        {
            public X509Certificate2 Certificate { get; }

            public X509Certificate2Collection CertificateSet { get; }

            private readonly Lazy<byte[]> _nonce;

            public byte[] Nonce_R1 => _nonce.Value;

            public byte[] Verifier { get; set; }

            public bool IsComplete { get; }

            public WebAuthenticationClient Parent { get; }

            public AuthenticationContext(WebAuthenticationClient parent, X509Certificate2Collection certcol)
            {
                this.Parent = parent;
                this.CertificateSet = certcol;
                // The first certificate of the set is the one whose private key decrypts the
                // secret in step 2, so an empty collection fails here.
                this.Certificate = certcol[0];
                // The nonce is made on first read and then reused, so every read within this
                // context sees the same bytes.
                this._nonce = new Lazy<byte[]>(this.ValidateNonce);
            }

            private byte[] ValidateNonce()
            {
                // Fills 16 bytes from a cryptographic random generator and traces them in hex.
                byte[] nonce = new byte[16];
                RandomNumberGenerator.Create().GetBytes(nonce);
                this.Parent.Trace(this.Parent.ShowVerbose, "M4286-04: OAWAC using R1 {0}.", nonce.ToHex());
                return nonce;
            }
        }

        public async Task<AccessToken> Authenticate(object credential)
        {
            AccessToken token = default(AccessToken);
            // Accepts a single certificate or a collection; anything else throws
            // NotSupportedException before any network call.
            X509Certificate2Collection certcol = this.ExtractCertificate(credential);
            AuthenticationContext context = new AuthenticationContext(this, certcol);
            X509Certificate2 certificate = context.Certificate;

            string location = C.UriConverter.Combine(this.Location, "AUTH");


            // the process's server certificate check (ServicePointManager's) also decides for this
            // client's handler, the one Mono's HttpClient asks
            using (HttpClient client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => ServicePointManager.ServerCertificateValidationCallback?.Invoke(m, c, ch, e) ?? e == System.Net.Security.SslPolicyErrors.None }))
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                // Steps 1 to 3 run in order on one client. Each step builds its request, sends it,
                // checks the response and then advances, and any failed check throws out of the
                // loop, so no token is returned.
                int step = 1;
                while (step <= 3)
                {
                    this.Trace(this.ShowVerbose, "M4639-01: authenticate {0} at {1} step {2} ...",
                            certificate.Subject.Quote(C.QuoteFormat.SingleQuoteEscapeDuplicate),
                            location.Quote(C.QuoteFormat.SingleQuoteEscapeDuplicate),
                            step);
                    HttpRequestMessage request;

                    if (step == 1)
                    {
                        // 1) get the nonce
                        request = new HttpRequestMessage(HttpMethod.Get, location);
                    }
                    else if (step == 2)
                    {
                        // 2) send the certificate (PKCS#7 format) to server, receiving back encrypted
                        //    authentication payload
                        byte[] pkcs7data = context.CertificateSet.Export(X509ContentType.Pkcs7);
                        // The whole certificate set is exported as PKCS#7, so every certificate in
                        // the collection reaches the server.
                        var contenttype = new MediaTypeHeaderValue("application/pkcs7-mime");

                        // A runtime without a PKCS#7 export (Mono answers null) sends the
                        // certificate alone, which the server takes as well.
                        if (pkcs7data == null)
                        {
                            // The fallback carries only the first certificate's DER bytes.
                            pkcs7data = certificate.RawData;
                            contenttype = new MediaTypeHeaderValue("x-application/x509-certificate");
                        }

                        // The header value is the scheme text, a space, and then the 16 nonce
                        // bytes in base32.
                        string auth = $"{Scheme} {context.Nonce_R1.ToBase32()}";

                        request = new HttpRequestMessage(HttpMethod.Post, location);
                        request.Headers.Add("Authorization", auth);
                        request.Content = new ByteArrayContent(pkcs7data);
                        request.Content.Headers.ContentType = contenttype;
                    }
                    else if (step == 3)
                    {
                        // 3) display verifier, receive back access-token
                        string auth = $"{Scheme} {context.Verifier.ToBase32()}";

                        request = new HttpRequestMessage(HttpMethod.Get, location);
                        request.Headers.Add("Authorization", auth);
                    }
                    else
                    {
                        break;
                    }

                    // CancelAfter on a source that is not yet cancelled restarts its timer, so
                    // each step gets its own five seconds for SendAsync, counted from this call.
                    cancel.CancelAfter(TimeSpan.FromSeconds(5));
                    CancellationToken ctoken = cancel.Token;
                    // If an earlier window had already expired, the source stays cancelled and
                    // this throws before sending.
                    ctoken.ThrowIfCancellationRequested();

                    HttpResponseMessage response = await client.SendAsync(request, ctoken);
                    this.Trace(this.ShowVerbose, "M4639-01: authenticate response {0}:",
                       response.StatusCode,
                       response.Headers.Select(e => e.Key + ": " + e.Value.ToSeparatorList()).ToSeparatorList("\n"));


                    if (step == 1) // get nonce
                    {
                        // Step 1 only checks that the server answers 401; the nonce R1 sent in
                        // step 2 is generated on the client, not read from this response.
                        this.CheckStatus(response.StatusCode, HttpStatusCode.Unauthorized);
                    }
                    else if (step == 2)
                    {
                        this.CheckStatus(response.StatusCode, HttpStatusCode.Accepted);
                        byte[] responsedata = await response.Content.ReadAsByteArrayAsync();
                        // The body is decrypted with the certificate's RSA private key using
                        // PKCS#1 v1.5 padding, so the certificate must carry an RSA private key.
                        // The verifier is the plaintext passed through ToSHA256.
                        using (var rsa = context.Certificate.GetRSAPrivateKey())
                        {
                            byte[] secret = rsa.Decrypt(responsedata, RSAEncryptionPadding.Pkcs1);
                            context.Verifier = secret.ToSHA256();
                        }
                    }
                    else if (step == 3)
                    {
                        // Step 3 must answer a success status; the body is then read directly as a
                        // serialized token.
                        if (!response.IsSuccessStatusCode)
                        {
                            // A non-success status always differs from OK here, so this call
                            // always throws; any 2xx status goes on to read the body.
                            this.CheckStatus(response.StatusCode, HttpStatusCode.OK);
                        }
                        using (var s = await response.Content.ReadAsStreamAsync())
                        {
                            // The token is read in WebAuthenticationSerializer's binary tag
                            // format.
                            token = new WebAuthenticationSerializer().DeserializeToken(s);
                        }
                    }

                    step++;
                }
            }
            // After all three steps, the token holds what step 3 deserialized.
            return token;
        }

        private void CheckStatus(HttpWebResponse response, HttpStatusCode expected)
        {
            this.CheckStatus(response.StatusCode, expected);
        }

        private void CheckStatus(HttpStatusCode received, HttpStatusCode expected)
        {
            if (expected != received)
            {
                // A mismatching 401 is reported as failed authentication; any other mismatch names
                // both the received code and the expected status.
                if (HttpStatusCode.Unauthorized == received)
                {
                    throw new ApplicationException("E4282-11: authentication unsuccessful."); // fatal
                }

                throw new ApplicationException("E4282-13: authentication received unexpected HTTP status " + (int)received + ", expected " + expected + ".");
            }
        }

        private void CheckCondition(bool condition, string message)
        {
            if (!condition)
            {
                throw new ApplicationException(message);
            }
        }

        private byte[] ReadResponseBuffer(HttpWebResponse response)
        {
            using (Stream src = response.GetResponseStream())
            using (MemoryStream dBuy = new MemoryStream())
            {
                src.CopyTo(dBuy);
                return dBuy.ToArray();
            }
        }

        private async Task<HttpWebResponse> Transact(HttpWebRequest request)
        {
            HttpWebResponse response;

            try
            {
                this.Trace(this.ShowIO, "M4282-12: OAWAC <---- {0}{1}", request.Method, request.Method == "POST" ? " " + request.ContentType : "", request.Headers.ToDebugString());
                response = (HttpWebResponse) await request.GetResponseAsync();
                this.Trace(this.ShowIO, "M4282-12: OAWAC ----> {0}", response.StatusCode, response.Headers.ToDebugString());
            }
            catch (WebException ex)
            {
                if (ex.Response is HttpWebResponse wresponse)
                {
                    response = wresponse;
                }
                else
                {
                    throw ex.PreserveStackTrace();
                }
            }
            return response;
        }

        private X509Certificate2Collection ExtractCertificate(object acredential)
        {
            // A lone certificate is wrapped in a one-element collection so that both input kinds
            // reach AuthenticationContext in the same form.
            if (acredential is X509Certificate2 certificate)
            {
                return new X509Certificate2Collection(certificate);
            }
            else if (acredential is X509Certificate2Collection certcol)
            {
                return certcol;
            }

            throw new NotSupportedException("E4287-04: OAWAC certificate argument [" + acredential + "] was not supported.");
        }

        private HttpWebRequest CreateRequest(string method)
        {
            // note: due to "pipe-lined" token responses, may be better off not using
            // keep-alive.
            string location = C.UriConverter.Combine(this.Location, "AUTH");

            HttpWebRequest request = (HttpWebRequest) WebRequest.CreateHttp(location);
            request.KeepAlive = true;
            request.Method = method;
            request.Timeout = 5000;
            request.ReadWriteTimeout = 5000;
            return request;
        }
    }
}
