using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;

using Common;

using DORLERIA.Streams;
using DORLERIA.Streams.Caching;
using DORLERIA.FileSystems;
using DORLERIA.Replication.Converters;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Represents a single publication entry, providing access to its content and manifest header, and maintaining a
    /// time-ordered collection of publication records.
    /// </summary>
    /// <remarks>PublicationEntry manages the lifecycle of publication records and provides lazy-loaded
    /// access to the latest content and header information. Instances of this class are
    /// typically used to track and retrieve publication history, header metadata, and associated content for a given
    /// publication key.</remarks>
    public class PublicationEntry : IRepositoryBindingSource
    {
        #region Fields
        /// <summary>
        /// Records are sorted by publication time, so the last one is always the newest and two
        /// records may not share a time.
        /// </summary>
        readonly SortedDictionary<DateTime, PublicationRecord> _records;
        Lazy<PublicationManifestHeader> _header;
        Lazy<PublicationContent> _content;
        #endregion
        #region Properties
        /// <summary>
        /// Gets the content object associated with this entry.
        /// </summary>
        public PublicationContent Content => _content.Value;
        /// <summary>
        /// Gets the key used to identify the content associated with this object.
        /// </summary>
        public byte[] ContentKey { get; }
        /// <summary>
        /// Gets the header information for the manifest.
        /// </summary>
        public PublicationManifestHeader Header => _header.Value;

        public RepositoryLocatorList ContentRepositories { get; }
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the PublicationEntry class with the specified content key.
        /// </summary>
        /// <param name="contentkey">The unique identifier used to reference the publication content.</param>
        public PublicationEntry(byte[] contentkey)
        {
            ContentKey = contentkey;
            _records = new SortedDictionary<DateTime, PublicationRecord>();
            ContentRepositories = new RepositoryLocatorList(true);
            // Starts the lazy header and content; reading them before any record is added throws.
            Invalidate();
        }
        #endregion
        #region Overrides
        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString() => $"{GetType().Name}({DigestFormatter.To7String(ContentKey)})";
        #endregion
        #region Collector
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(PublicationEntry));
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
                Log.Create(severity)
                    .WithHeader($"[{this,-30}] {message}")
                    .WithData(data)
                    .Submit();
        }
        [Conditional("DEBUG")]
        protected void Trace(bool condition, string message, params object[] data) => Trace(condition, LogSeverity.debug, message, data);
        protected void Warning(string message, params object[] data) => Trace(true, LogSeverity.warning, message, data);
        #endregion
        #region Methods
        /// <summary>
        /// Adds a new publication record if a record with the same timestamp does not already exist.
        /// </summary>
        /// <remarks> synchronizes access to the records collection. The record's timestamp is used to check
        /// for duplicates; if a record with the same timestamp exists, no action is performed.</remarks>
        /// <param name="record">The publication record to add. Cannot be null.</param>
        /// <returns><see langword="true"/> if the record timestamp was newer than previous most recent record; otherwise,
        /// <see langword="false"/>.</returns>
        public bool AddRecord(PublicationRecord record)
        {
            var result = false;

            // The lock serializes concurrent adds of records to the same entry.
            lock (_records)
            {
                var timestamp = record.PublicationTime;

                if (!_records.ContainsKey(timestamp))
                {
                    // For an empty collection this is DateTime.MinValue, so the first record is
                    // always newer unless it carries that exact time.
                    var current = _records.Keys.LastOrDefault();

                    if (record.RepositoryLocation != null)
                    {
                        // Repositories from every record are collected, including older ones that
                        // don't replace the header.
                        ContentRepositories.Add(RepositoryManager.Lookup(record.RepositoryLocation));
                    }
                    else Warning("W4814-12: publication record repository location unavailable.");

                    _records.Add(timestamp, record);
                    // An older record is stored but leaves the cached header and content
                    // untouched.
                    result = current < timestamp;

                    if (result)
                    {
                        Invalidate();
                    }
                }
            }
            return result;
        }
        #endregion
        #region Private
        void Invalidate()
        {
            _header = new Lazy<PublicationManifestHeader>(ValidateHeader);
            _content = new Lazy<PublicationContent>(ValidateContent);
        }
        PublicationManifestHeader ValidateHeader()
        {
            // The header always comes from the newest record.
            var record = _records.Values.LastOrDefault();

            if (record == null)
            {
                throw new InvalidOperationException("E4382-02: publication record missing.");
            }

            var encoder = new PublicationEncoder();
            var decoded = encoder.Decode(record);
            // Any decoded type other than a manifest header is rejected.
            var result = decoded as PublicationManifestHeader ?? throw new ArgumentException($"E4382-04: unexpected [{decoded}].");

            return result;
        }
        PublicationContent ValidateContent()
        {
            var result = new PublicationContent(this, Header);

            return result;
        }
        RepositoryLocatorList IRepositoryBindingSource.GetRepositories()
        {
            return ContentRepositories;
        }
        #endregion
    }
}
