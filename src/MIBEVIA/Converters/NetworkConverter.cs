/*
 * Resolves a cubenet endpoint URI into an "address:port" string. The text must match cubenet:host
 * with an optional port. A host name is looked up in DNS, and an IP literal is kept as it is.
 * Failures inside the conversion either surface as an ApplicationException or, with nothrow, are
 * logged as a warning and turn into a null result.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Common;
using MIBEVIA.Data;

namespace MIBEVIA.Converters
{
        public static class NetworkConverter
        {
                public static async Task<string> ConvertEndpointURI(string ep, bool nothrow = false)
                {
                        // The Uri is built outside the try block, so a null or unparsable string
                        // throws directly even when nothrow is set.
                        Uri uri = new Uri(ep);

                        try
                        {
                                // Uri lowercases the scheme, but the regex below is
                                // case-sensitive, so an uppercase scheme reaches this case and is
                                // then reported as malformed.
                                switch (uri.Scheme)
                                {

                                        case "cubenet":

                                                Match match = Regex.Match(ep, @"^cubenet:(?<host>[a-zA-Z0-9.-]+)(?::(?<port>\d+))?$");
                                                if (match.Success)
                                                {
                                                        Group pgroup = match.Groups["port"];
                                                        string host = match.Groups["host"].Value, port = pgroup.Success ? pgroup.Value : "4713";
                                                        // IP literals skip the lookup, and a name takes the
                                                        // first address DNS returns.
                                                        if (!IPAddress.TryParse(host, out _))
                                                        {
                                                                IPAddress[] addresses = await Dns.GetHostAddressesAsync(host);
                                                                if (addresses.Length == 0)
                                                                {
                                                                        throw new ApplicationException("E5087-20: DNS name " + host.Quote() + " was not resolved.");
                                                                }
                                                                host = addresses[0].ToString();
                                                        }
                                                        return host + ":" + port;
                                                }
                                                throw new ArgumentException("E5087-11: network URI " + uri.Scheme.Quote() + " was malformed.");

                                        default:
                                                throw new ArgumentException("E5087-09: URI scheme " + uri.Scheme.Quote() + " was not supported.");

                                }
                        }
                        catch (Exception ex)
                        {
                                // Every error raised in the try block, including the scheme and
                                // format errors above, lands here and is either logged or wrapped.
                                if (nothrow)
                                {
                                        Log.CreateWarning()
                                            .WithHeader("E5087-21: network endpoint " + ep.Quote() + " conversion failed:")
                                            .WithExceptionData(ex)
                                            .Submit();
                                        return (null);
                                }
                                else
                                {
                                        throw new ApplicationException("E5087-21: network endpoint conversion failed:", ex);
                                }
                        }
                }
        }
}
