/*
 * Builds the digestor for a DKIM signature from its hash algorithm and canonicalization names,
 * which are lower-cased before they are matched. Only sha256 combined with simple or relaxed
 * yields a digestor, labelled with the "hash:canon" pair. Any other combination throws
 * NotSupportedException.
 */
using System;
using Common;
using Serialization.MIME.Abstract;
using Serialization.MIME.Digestors;

namespace Serialization.MIME
{
    public static class DigestorFactory
    {
        public static Digestor CreateDkimDigestor(string hash,string canon)
        {
            // Null names fall back to sha1 and simple, but sha1 then reaches the default branch
            // below, so a missing hash always throws.
            hash = hash?.ToLower() ?? "sha1";
            canon = canon?.ToLower() ?? "simple";
            var what = $"{hash}:{canon}";

            return hash switch
            {
                "sha256" => canon switch
                {
                    "simple" => new Sha256SimpleDigestor(what),
                    "relaxed" => new Sha256RelaxedDigestor($"{hash}:{canon}"),
                    _ => throw new NotSupportedException($"E3101-08: MIME signature DKIM method {canon.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.")
                },
                _ => throw new NotSupportedException($"E3101-08: MIME signature DKIM algorithm {hash.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.")
            };
        }
    }
}
