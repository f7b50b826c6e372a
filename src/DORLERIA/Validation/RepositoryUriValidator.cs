/*
 * Normalizes repository locations, where "." is kept as is and anything else must become an
 * absolute URI.
 */
using System;
using System.Linq;

using Common;
using Common.Collections;

namespace DORLERIA.Validation
{
    public static class RepositoryUriValidator
    {
        public static bool EnableUnsecureURLs = false;

        public static string
        NormalizeRepositoryURI(string uri)
        {
            string r = null;

            // This runs before trimming, so only the exact string "." is passed through unchanged.
            if ("." == uri) {
                r = uri;
            }
            else if (string.IsNullOrEmpty(uri) == false) {
                uri = uri.Trim();

                if (NameValidation.ValidateHostName(uri)) {
                    uri = $"https://{uri}:4712/";
                }

                if (Uri.TryCreate(uri, UriKind.Absolute, out var u) == false) {
                    throw new ArgumentException($"E4424-07: repository URI {uri.Quote()} not accepted.");
                }

                // Plain http is refused unless the static EnableUnsecureURLs switch is on.
                if (u.Scheme == "http" && EnableUnsecureURLs == false) {
                    throw new NotSupportedException($"E5013-14: repository unsecure access prohibited.");
                }
                r = u.ToString();
            }
            return r;
        }

        public static bool
        IsRemoteRepository(string uri)
        {
            // Normalization can throw, so a malformed or refused http URI raises here rather than
            // returning false.
            uri = NormalizeRepositoryURI(uri);

            bool r;

            if (uri == null || "." == uri) {
                r = false;
            }
            else {
                r = true;
            }
            return r;
        }

        public static string[]
        ParseRepositoryURILists(params string[] arguments)
        {
            var list = new OrderedSet<string>();

            foreach (var token in arguments.Where(e => (string.IsNullOrWhiteSpace(e) == false))) {
                // An argument may hold several entries separated by semicolons, commas or spaces,
                // so "a;b, c" gives three; blank pieces are dropped and one bad entry aborts the
                // whole parse.
                list.AddRange(token.Split(';', ',', ' ').Select(e => e.Trim()).Where(e => 0 < e.Length).Select(e => NormalizeRepositoryURI(e)).ToArray());
            }
            return list.ToArray();
        }
    }
}
