/*
 * Static helpers for publication results. They work out which earlier bindings a new publication
 * supersedes, turn search records and manifest headers into PublicationResult values, and build
 * anchor keys, URIs and identifiers from colon-separated strings and their SHA-256 digests.
 * GetSuperseeded uses MatchHeader to pair results and MatchBinding to compare their bindings.
 * Apart from the random file name and the GUID-based identifiers, every method depends only on its
 * arguments and keeps no shared state.
 */
using Common;
using static Common.ByteArrayExtensions;
using static Common.StringExtensions;

using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Publications.Data;
using DORLERIA.Replication;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using DORLERIA.Manifest;

using static DORLERIA.Extensions.ChangeExtensions;
using static DORLERIA.Publications.Data.PublicationBindingDisposition;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Security.Cryptography;
using System.Text.RegularExpressions;

using Security.Context;

namespace DORLERIA.Publications
{
    public static class PublicationOperations
    {
        public static IEnumerable<PublicationResult> GetSuperseeded(IEnumerable<PublicationResult> previous, PublicationResult current)
        {
            // Wraps the single result in a one-element array so the collection overload does all
            // the matching.
            return GetSuperseeded(previous, new[] { current });
        }

        /// <summary>
        /// Pairs each previous result with the first published result that has the same content
        /// key, content type and index. With no pair, the previous result is yielded unchanged.
        /// With a pair, a copy is yielded holding only the bindings that the published result
        /// lacks. For example, previous bindings A@r1 and B@r1 against a published A@r1 yield one
        /// result with only B@r1. If every binding is still present, nothing is yielded for that
        /// item. The published sequence is enumerated again for each previous item.
        /// </summary>
        public static IEnumerable<PublicationResult> GetSuperseeded(
            IEnumerable<PublicationResult> previous,
            IEnumerable<PublicationResult> published)
        {
            foreach (var q in previous)
            {
                var current = published.Where(e => MatchHeader(q, e)).FirstOrDefault();
                if (current != null)
                {
                    var r = new PublicationResult();

                    r.ContentKey = q.ContentKey;
                    r.ContentType = q.ContentType;
                    r.Index = q.Index;

                    foreach (var b in q.Bindings)
                    {
                        if (!current.Bindings.Any(e => MatchBinding(e, b)))
                        {
                            // The list is created only when the first binding is missing, so a
                            // null Bindings means nothing was superseded.
                            r.Bindings = r.Bindings ?? new List<PublicationBinding>();
                            r.Bindings.Add(b);
                        }
                    }

                    // A null list means every old binding survived, so the result is dropped
                    // rather than yielded with no bindings.
                    if (r.Bindings != null)
                    {
                        yield return r;
                    }
                }
                else
                {
                    yield return q;
                }
            }
        }

        public static IEnumerable<PublicationResult> GetSuperseeded(PublicationSearchResult psr, PublicationResult result)
        {
            // A null search result converts to an empty list, so nothing is yielded.
            return GetSuperseeded(ConvertSearchResult(psr), result);
        }

        /// <summary>
        /// Lazily yields up to two anchor keys in a fixed order. The first is the SHA-256 of the
        /// locator's Location. The second, only when storagekey is non-null, is the SHA-256 of a
        /// storage URI built from the Base32 form of the key.
        /// </summary>
        public static IEnumerable<Byte[]> GetRepositoryAnchors(IRepositoryLocator locator, Byte[] storagekey)
        {
            foreach (var s in Enumerable.Range(1, 2))
            {
                switch (s)
                {
                case 1:
                    yield return locator.Location.ToSHA256();
                    break;

                case 2:
                    if (storagekey != null)
                    {
                        yield return ("quasadex:repository:Storage:" + storagekey.ToBase32()).ToSHA256();
                    }
                    break;
                }
            }
        }

        public static IEnumerable<string> GetUserManifestKeywords(ISecurityContext security)
        {
            // Yields exactly one keyword, the caller's user name.
            yield return security.UserName;
        }

        /// <summary>
        /// With the defaults the result is "quasadex:certificate:&lt;username&gt;". A null discriminator
        /// is dropped by OfType, so no trailing separator is left.
        /// </summary>
        public static string GetUserAnchorURI(string username, string anchorkind = null, string discriminator = null)
        {
            // Only the kind has a default; a null username is also dropped by OfType, which
            // shortens the URI.
            anchorkind = anchorkind ?? "certificate";

            return new string[] { "quasadex", anchorkind, username, discriminator }.OfType<string>().ToSeparatorList(":");
        }

        public static Byte[] GetUserAnchorKey(string username, string anchorkind = null, string discriminator = null)
        {
            // The key is the SHA-256 of the URI string, so equal arguments always give equal keys.
            return GetUserAnchorURI(username, anchorkind, discriminator).ToSHA256();
        }

        public static IEnumerable<PublicationResult> ConvertSearchResult(PublicationSearchResult sresult)
        {
            // A null result or null Publications gives an empty list. The list is materialized so
            // that repeated enumeration does not convert the records again.
            return sresult?.Publications?.Select(p => ConvertPublicationRecordToResult(sresult, p)).ToList() ?? new List<PublicationResult>(0);
        }

        /// <summary>
        /// Each record becomes a result with exactly one binding marked Found, and the record's
        /// signatures are carried over.
        /// </summary>
        private static PublicationResult ConvertPublicationRecordToResult(
            PublicationSearchResult sresult, PublicationRecord p)
        {
            var b = new PublicationBinding();

            b.AnchorKey = p.AnchorKey;
            b.RepositoryURI = p.RepositoryLocation;
            b.Disposition = PublicationBindingDisposition.Found;

            var q = new PublicationResult();

            q.ContentKey = p.ContentKey;
            q.ContentType = p.ContentType;
            q.Index = p.ContentIndex;
            q.Bindings = new[] { b }.ToList();
            q.Signatures = p.Signatures;

            return q;
        }

        public static String CreateRandomFileName()
        {
            // Takes 16 bytes from a cryptographic random generator, which gives 128 random bits
            // before Base32 encoding.
            var a = new byte[16];
            RandomNumberGenerator.Create().GetBytes(a);

            return a.ToBase32();
        }

        public static PublicationResult ConvertPublicationHeaderToResult(PublicationManifestHeader header, IRepositoryLocator repository)
        {
            var result = new PublicationResult();

            result.ContentKey = header.ContentKey;
            result.ContentType = header.Record.ContentType;
            result.Index = header.Record.ContentIndex;

            // A new header result gets exactly one binding marked Generated, tied to the given
            // repository's location.
            result.Bindings = new List<PublicationBinding>();
            result.Bindings.Add(
                new PublicationBinding() {
                    AnchorKey = header.Record.AnchorKey,
                    Disposition = PublicationBindingDisposition.Generated,
                    RepositoryURI = repository.Location
                });

            return result;
        }

        public static Boolean IsValidPublicationIdentifier(String argument)
        {
            // Requires a scheme that starts with a letter and continues with letters, digits, '+',
            // '.' or '-', then a colon and at least one non-whitespace character. For example,
            // "abc:x" matches, while "1abc:x" and "abc:" do not.
            return Regex.IsMatch(argument, @"^(?:[a-zA-Z][a-zA-Z0-9+.-]*:[^\s]+)$");
        }

        public static Boolean IsPublished(this IPublicationManifest manifest)
        {
            // True only when the manifest and its Repositories are non-null and at least one
            // repository is listed.
            return manifest?.Repositories?.Any() == true;
        }

        public static String BuildConversationURI(String discriminator, IEnumerable<string> upnlist)
        {
            // Duplicates are removed and the names sorted with the invariant culture, so
            // {"b","a","b"} and {"a","b"} both give "a:b". The URI therefore does not depend on
            // member order.
            var members = upnlist.Distinct().OrderBy(e => e, StringComparer.InvariantCulture).ToSeparatorList(":");
            // Hashes "discriminator:members", so the same members with the same discriminator
            // always map to the same conversation URI.
            var digest = new[] { discriminator, members }.ToSeparatorList(":").ToSHA256().ToBase32();

            return "quasadex:conversation:" + digest;
        }

        public static String BuildConversationMountPath(String colluri, ManifestKind kind = ManifestKind.Unspecified)
        {
            // Defaulting happens before the null check, and an Unspecified kind is treated as a
            // chat conversation.
            kind = kind == ManifestKind.Unspecified ? ManifestKind.ChatConversation : kind;
            colluri = colluri ?? throw new ArgumentNullException("colluri");

            // The directory name comes from DigestFormatter.To20String applied to the SHA-256 of
            // the collection URI, so each URI maps to one fixed path under the kind's default
            // container.
            var maindir = DigestFormatter.To20String(colluri.ToSHA256());
            return PathBuilder.Combine(new[] { ManifestKindClassifier.GetDefaultContainerPath(kind), maindir });
        }

        public static String CreateCollectionURI()
        {
            // Each call returns a new random GUID in hyphenated D format.
            return $"quasadex:collection:{Guid.NewGuid():D}";
        }

        public static string CreateCollectionURI(ManifestKind kind, String[] upnlist, string discriminator = null)
        {
            // Only chat conversations get a deterministic URI from their members; any other kind
            // gets a random collection URI and ignores upnlist and discriminator.
            switch (kind)
            {
            case ManifestKind.ChatConversation:
                return BuildConversationURI(discriminator, upnlist);

            default:
                return CreateCollectionURI();
            };
        }

        public static string GetChannelURI(this ChannelParameters cp)
        {
            // Uses "notification" as the default anchor kind and the queue identifier as
            // discriminator; a null queue identifier drops that last segment.
            return GetUserAnchorURI(cp.Security.UserName, cp.AnchorKind ?? "notification", cp.QueueIdentifier);
        }

        public static string CreatePublicationIdentifier(ManifestKind kind)
        {
            // Unspecified becomes PublicationManifest, and the kind's enum name is lower-cased
            // into the identifier.
            kind = kind == ManifestKind.Unspecified ? ManifestKind.PublicationManifest : kind;
            return "quasadex:" + kind.ToString().ToLower() + ":" + System.Guid.NewGuid().ToString("D");
        }

        public static string GetManifestRepositoryContentType(this ManifestKind kind)
        {
            // RepositoryManifest and Message have their own content types; every other kind shares
            // the default.
            switch (kind)
            {
            case ManifestKind.RepositoryManifest:
                return "x-application/pub-4504-17-repository";

            case ManifestKind.Message:
                return "x-application/message-4530-05";

            default:
                return "x-application/pub-4381-20-02";
            }
        }

        public static PublicationReportParameters GetReportParameters(this IPublicationManifest manifest,
            ISecurityContext actor = null)
        {
            // A null manifest gives null parameters. Publications are copied into a list, and a
            // null actor leaves Actor null.
            return manifest == null ? null : new PublicationReportParameters() {
                Actor = actor?.UserName,
                Author = manifest.Author,
                PublicationResults = manifest.Publications?.ToList(),
                Timestamp = manifest.PublicationDate,
                ManifestKind = manifest.Template,
                DisplayName = manifest.DisplayName,
                Description = manifest.Description
            };
        }

        private static Boolean MatchBinding(PublicationBinding q, PublicationBinding p)
        {
            // Two bindings are equal when their anchor key bytes compare equal and their
            // repository URIs are equal strings.
            return ByteArrayComparer.CompareS(q.AnchorKey, p.AnchorKey) == 0 &&
                q.RepositoryURI == p.RepositoryURI;
        }

        private static Boolean MatchHeader(PublicationResult q, PublicationResult p)
        {
            // This header identity (content key, content type and index) decides which previous
            // result a published one replaces.
            return ByteArrayComparer.CompareS(q.ContentKey, p.ContentKey) == 0 && q.ContentType == p.ContentType && q.Index == p.Index;
        }
    }
}
