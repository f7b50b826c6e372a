using System;
using System.Collections.Generic;
using System.Linq;

using DORLERIA.FileSystems;
using DORLERIA.Publications.Data;

using Common;
using DORLERIA.Streams;
using DORLERIA.Streams.Caching;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Provides an in-memory cache for publication entries, allowing efficient lookup, storage, and management of
    /// publication data by associated keys.
    /// </summary>
    /// <remarks>The PublicationCache class acts as a global container for publication entries. It exposes methods
    /// for attaching new entries, querying existing ones, discarding cached data, and enumerating all cached
    /// publication entries.</remarks>
    public static class PublicationCache
    {
        #region Events
        /// <summary>
        /// Occurs when a publication entry in the cache has been invalidated.
        /// </summary>
        /// <remarks>Subscribers can use this event to respond to cache invalidation, such as refreshing
        /// dependent data. The event is raised when a publication record newer than the entry's most recent
        /// record has been added.</remarks>
        public static event EventHandler EntryInvalidated;
        #endregion

        #region Static Methods
        /// <summary>
        /// Retrieves the publication entry associated with the specified key, creating and caching a new entry if one
        /// does not already exist.
        /// </summary>
        /// <remarks>If a publication entry for the specified content key does not exist in the cache, this
        /// method creates a new entry and caches it for future lookups. The record is then added to the
        /// entry.</remarks>
        /// <param name="argument">The publication record containing the content key and related information used to identify and create the
        /// publication entry if it is not already cached.</param>
        /// <returns>A PublicationEntry object corresponding to the specified content key. If an entry does not exist, a new
        /// one is created and stored in the cache.</returns>
        public static PublicationEntry Lookup(PublicationRecord argument)
        {
            // The final true asks the key manager to create the entry through
            // CreatePublicationEntry when none is attached, so this overload never returns null
            // for a record's key.
            PublicationEntry result = StreamKeyManager.Attach<PublicationEntry>(argument.ContentKey, CreatePublicationEntry, true);

            // The event fires only when the record is newer than every record already held, so an
            // older or same-time record never invalidates the manifest cache.
            if (result.AddRecord(argument))
                EntryInvalidated?.Invoke(result, null);

            return result;
        }
        /// <summary>
        /// Retrieves the publication entry associated with the specified content key, if one exists.
        /// </summary>
        /// <param name="contentkey">The byte array representing the content key of the publication to retrieve.</param>
        /// <returns>A PublicationEntry object corresponding to the specified content key, or null if no matching entry is found.</returns>
        public static PublicationEntry Lookup(byte[] contentkey)
        {
            // Query only looks up; unlike the record overload it never creates an entry and
            // returns null for an unknown key.
            PublicationEntry result = StreamKeyManager.Query<PublicationEntry>(contentkey);
            return result;
        }

        /// <summary>
        /// Retrieves all publication entries currently attached to the stream key manager.
        /// </summary>
        /// <remarks>The returned collection may be empty if no publication entries are currently attached.</remarks>
        /// <returns>An enumerable collection of PublicationEntry objects representing all active publication entries.</returns>
        public static IEnumerable<PublicationEntry> GetEntries() => StreamKeyManager.Instance.GetAttached<PublicationEntry>();

        /// <summary>
        /// Removes the publication entry associated with the specified content key from the cache.
        /// </summary>
        /// <param name="contentkey">The byte array representing the content key of the publication entry to discard.</param>
        /// <returns>true if the publication entry was successfully removed; otherwise, false if no matching entry was found.</returns>
        public static bool Discard(byte[] contentkey) => StreamKeyManager.Instance.Detach<PublicationEntry>(contentkey);

        /// <summary>
        /// Removes the cache entry associated with the specified path, if one exists.
        /// </summary>
        /// <param name="path">A collection of path segments representing the cache entry to discard.</param>
        /// <returns>true if the cache entry was successfully discarded; otherwise, false if no matching entry was found.</returns>
        public static bool Discard(IEnumerable<string> path)
        {
            // The container name is discarded; only the second path segment matters, decoded from
            // Base32 into the content key.
            byte[] bytes = ExtractContentKey(out string containername, path);
            return StreamKeyManager.Instance.Detach<PublicationEntry>(bytes);
        }
        /// <summary>
        /// Attempts to retrieve a publication entry corresponding to the specified content path.
        /// </summary>
        /// <remarks>If no publication entry is found for the specified path, a warning message is logged
        /// and the method returns <see langword="null"/>.</remarks>
        /// <param name="path">A collection of strings representing the hierarchical path segments that identify the publication content key.</param>
        /// <returns>A <see cref="PublicationEntry"/> object if an entry matching the specified path exists; otherwise, <see
        /// langword="null"/>.</returns>
        internal static PublicationEntry Lookup(IEnumerable<string> path)
        {
            // The first segment is the root marker, as in the "~" path built by the manifest
            // source, so the key comes from the second segment.
            byte[] bytes = ExtractContentKey(out string containername, path);
            PublicationEntry result = Lookup(bytes);

            // A missing entry is logged as a warning rather than thrown, leaving callers to handle
            // the null result.
            if (result == null)
                Log.CreateWarning()
                    .WithHeader($"W4436-13: publication {StringExtensions.ToRootedPath(path).Quote()} not found.")
                   .Submit();

            return result;
        }
        #endregion

        #region Nested Members
        /// <summary>
        /// Creates a new publication entry based on the specified stream key.
        /// </summary>
        /// <param name="k">The stream key used to identify and construct the publication entry.</param>
        /// <returns>A PublicationEntry object corresponding to the provided stream key.</returns>
        static PublicationEntry CreatePublicationEntry(StreamKey k)
        {
            // The entry is keyed by the stream key's digest, which is the content key the record
            // supplied.
            PublicationEntry result = new PublicationEntry(k.Digest);
            return result;
        }
        /// <summary>
        /// Extracts the content key from the specified directory path and returns it as a byte array.
        /// </summary>
        /// <param name="containername">When this method returns, contains the name of the second segment in the directory path, or null if not
        /// present.</param>
        /// <param name="path">An enumerable collection of strings representing the directory path, in which the second element is expected to
        /// be a Base32-encoded value.</param>
        /// <returns>A byte array containing the decoded bytes from the second path segment.</returns>
        static byte[] ExtractContentKey(out string containername, IEnumerable<string> path)
        {
            // With fewer than two segments this passes null to the Base32 decoder, so callers
            // check the segment count first.
            containername = path.Skip(1).FirstOrDefault();
            return Base32Encoding.GetBytes(containername);
        }
        #endregion
    }
}
