/*
 * A client for a remote credential store that keeps byte records under string keys over HTTP. Each
 * request goes to the inherited Location with a query string that carries the key, Base32-encoded
 * from its UTF-8 bytes, plus the service name when one is set. Reading treats a not-found reply as
 * an absent record and returns null. Writing first issues a GET to the same address and then POSTs
 * the data. With verbose tracing on, each step is logged with a severity chosen from its outcome.
 */
using DORLERIA.Security.Abstract;
using Applications.Chat.Diagnostics;
using Common;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Applications.Chat.Services.DIGID
{
    using static ClassTrace;

    public class P4653CredentialStoreClient : DigidServiceClient, ICredentialStoreClient
    {
        public string ServiceName { get; set; }

        public P4653CredentialStoreClient() { }

        public override string ToString() => GetType().Name;

        /// <summary>
        /// Tracing is on when the base class reports it or when the separate client trace flag is
        /// enabled.
        /// </summary>
        override public bool Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(ChatScmClientTraceFlag));

        public async Task<byte[]> ReadRecord(string key)
        {
            var erres = default(HttpWebResponse);
            var result = default(byte[]);
            var error = default(Exception);
            
            var querystring = BuildQueryString(key);
            // A null Location gives a URI made of just the question mark and the query string.
            var uri = Location?.ToString() + "?" + querystring;

            try
            {
                var client = CreateHttpClient();
                
                var response = await client.GetAsync(uri);

                // A 404 reply means the key has no record, so it is kept away from
                // EnsureSuccessStatusCode, which would throw.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {               
                    result = null;
                }
                else
                {
                    response.EnsureSuccessStatusCode();

                    result = await response.Content.ReadAsByteArrayAsync();
                }
            }
            catch (Exception ex)
            {
                var webex = ex as WebException;

                erres = webex?.Response as HttpWebResponse;

                // Only a 404 carried by a WebException is absorbed; every other failure is
                // recorded for the log and rethrown.
                if (erres != null)
                {
                    switch (erres?.StatusCode)
                    {
                        case HttpStatusCode.NotFound: result = null; break;
                        default: error = ex; throw;
                    }
                }
                else
                {
                    error = ex; throw;
                }
            }
            finally
            {
                if (Verbose)
                {
                    // The severity is error if an exception was captured, debug for a missing
                    // record and normal for a found one.
                    Log.Create(error == null ? (result == null ? LogSeverity.debug : LogSeverity.normal) : LogSeverity.error)
                        .WithHeader($"M4657-03: SCM client {Location.ToString().Quote()} read {key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} => {(result == null ? "not found" : "found")}")
                        .WithExceptionData(error)
                        .Submit();
                }
            }

            return result;
        }

        public async Task WriteRecord(string key, byte[] data)
        {
            var erres = default(HttpWebResponse);
            var result = default(byte[]);
            var error = default(Exception);

            var querystring = BuildQueryString(key);
            var uri = Location?.ToString() + "?" + querystring;

            var client = CreateHttpClient();

            // Pass 1 sends a GET to the record address and pass 2 POSTs the data to the same
            // address.
            for (int i = 1; i <= 2 && null == error; i++)
            {
                try
                {
                    Trace(Verbose, $"M4660-15: credential data write state {i} ...");

                    var response = (i == 1) ? await client.GetAsync(uri) : await client.PostAsync(uri, new ByteArrayContent(data));

                    if (i == 2)
                    {
                        // Only the POST must succeed; a failing write throws from here into the
                        // catch below.
                        response.EnsureSuccessStatusCode();
                    }

                    // The GET status is not checked here, so non-success replies still continue to
                    // the POST.
                    result = await response.Content.ReadAsByteArrayAsync();
                }
                catch (Exception ex)
                {
                    var webex = ex as WebException;

                    erres = webex?.Response as HttpWebResponse;

                    if (erres != null)
                    {
                        switch (erres?.StatusCode)
                        {
                            // A 404 in either pass is absorbed, so the loop still goes on to the
                            // POST when the GET fails with a not-found WebException.
                            case HttpStatusCode.NotFound: result = null; break;
                            default: error = ex; throw;
                        }
                    }
                    else
                    {
                        error = ex; throw;
                    }
                }
                finally
                {
                    if (Verbose)
                    {
                        // The log header calls pass 1 a read and pass 2 a write.
                        Log.Create(error == null ? (result == null ? LogSeverity.debug : LogSeverity.normal) : LogSeverity.error)
                            .WithHeader($"M4657-03: SCM client {Location.ToString().Quote()} {(i == 1 ? "read" : "write")} {key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.")
                            .WithExceptionData(error)
                            .Submit();
                    }
                }
            }
        }

        protected string BuildQueryString(string key)
        {
            var query = new NameValueCollection();

            // Null, empty and whitespace-only keys are rejected before any request is built.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("E4680-13: key required.");
            }

            query["key"] = Base32Encoding.GetString(key.ToUTF8());

            // A blank service name leaves the service parameter out entirely.
            if (!string.IsNullOrWhiteSpace(ServiceName))
            {
                query["service"] = ServiceName;
            }

            return UriConverter.EncodeQueryString(query);
        }
    }
}
