/*
 * Checks and normalizes collection URIs, which must parse as absolute URIs. Each method takes an
 * optional flag that lets a missing value through as null instead of failing.
 */
using System;

namespace DORLERIA.Validation
{
    public static class CollectionUriValidator
    {
        public static bool
        IsValidCollectionURI(string argument, bool optional = false)
        {
            var r = false;

            // Only null counts as absent here; an empty or blank string reaches Uri.TryCreate and
            // fails, even with optional set.
            if (argument != null) {
                if (Uri.TryCreate(argument, UriKind.Absolute, out var u)) {
                    r = true;
                }
            }
            else {
                r = optional;
            }
            return r;
        }

        public static Uri
        NormalizeCollectionURI(string argument, bool optional = false)
        {
            Uri u;

            // The two throwing methods, unlike IsValidCollectionURI, treat blank strings as
            // absent.
            if (String.IsNullOrWhiteSpace(argument)) {
                if (optional == false) {
                    throw new ArgumentException($"E4533-01: collection-uri required.");
                }
                u = null;
            }
            else if (Uri.TryCreate(argument, UriKind.Absolute, out u) == false) {
                throw new ArgumentException($"E4339-08: collection-uri malformed.");
            }
            return u;
        }

        public static string
        ValidateCollectionURI(string argument, bool optional = false)
        {
            string r;

            if (String.IsNullOrWhiteSpace(argument)) {
                if (optional == false) {
                    throw new ArgumentException($"E4533-05: collection-uri required.");
                }
                r = null;
            }
            else if (IsValidCollectionURI(argument)) {
                // The original text is returned unchanged, whereas NormalizeCollectionURI returns
                // the parsed Uri.
                r = argument;
            }
            else {
                throw new ArgumentException($"E4499-02: collection-uri malformed.");
            }
            return r;
        }
    }
}
