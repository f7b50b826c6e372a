using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;

using Common;
using Security.Context;
using Security.Interfaces;

using DORLERIA.Serialization;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Publications.Data;
using DORLERIA.Replication.Converters;
using DORLERIA.Repositories;
using DORLERIA.Streams;
using DORLERIA.Streams.IO;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.IO.Contexts;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Represents the change set and locator associated with a publication manifest header.
    /// </summary>
    /// <remarks>PublicationContent provides access to lazily computed change and locator information for
    /// publication entries. The change set describes the modifications included in the publication, while the locator is
    /// used to reference stream resources. All methods return tasks that may require asynchronous execution.</remarks>
    public class PublicationContent
    {
        #region Fields
        Task<ChangeSet> _changeset;
        readonly Lazy<Task<IStreamLocator>> _locator;
        #endregion
        #region Properties
        /// <summary>
        /// Gets the publication entry associated with this instance.
        /// </summary>
        public PublicationEntry Entry { get; }
        /// <summary>
        /// Gets the header information for the current publication manifest.
        /// </summary>
        /// <remarks>Use this property to access the metadata of the publication
        /// manifest. The value is set when the content is created.</remarks>
        public PublicationManifestHeader Header { get; }
        /// <summary>
        /// Gets a task representing the asynchronous retrieval of the change set, downloaded as the given reader
        /// (null asks the repositories anonymously).
        /// </summary>
        /// <remarks>The task is created on the first call and its result is reused afterwards.</remarks>
        public Task<ChangeSet> GetChangeSet(ISecurityContext reader)
        {
            lock (_locator)
                return _changeset = _changeset ?? ReadChangeSet(reader);
        }
        /// <summary>
        /// Gets a task that represents the asynchronous retrieval of the stream locator.
        /// </summary>
        /// <remarks>The task is created on first access and its result is reused afterwards.</remarks>
        protected Task<IStreamLocator> Locator => _locator.Value;
        #endregion
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the PublicationContent class with the specified publication entry and header
        /// information.
        /// </summary>
        /// <param name="entry">The publication entry that owns this content.</param>
        /// <param name="header">The header containing publication manifest metadata for the stream.</param>
        public PublicationContent(PublicationEntry entry, PublicationManifestHeader header)
        {
            this.Entry = entry;
            this.Header = header;
            // Both tasks are created on first access (the change set's in GetChangeSet) and then
            // reused; a faulted task stays cached on this instance.
            _locator = new Lazy<Task<IStreamLocator>>(ValidateStreamLocator);
        }
        #endregion
        /// <summary>
        /// Validates and returns a stream locator for the encoded locator of the header.
        /// </summary>
        /// <remarks>If the encoded locator is invalid or cannot be resolved, the returned task will fault
        /// with an appropriate exception.</remarks>
        /// <returns>A task that represents the asynchronous operation. The task result contains an IStreamLocator
        /// corresponding to the encoded locator.</returns>
        async Task<IStreamLocator> ValidateStreamLocator()
        {
            var factory = new LocatorFactory(null);
            var locator = factory.Load(Header.EncodedLocator);
            return await Task.FromResult(locator);
        }
        /// <summary>
        /// Asynchronously retrieves the change set associated with the current locator.
        /// </summary>
        /// <remarks>This method asynchronously deserializes the change set from the stream referenced by the
        /// locator.</remarks>
        /// <param name="reader">The user the content stream's downloads ask the repositories as.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the ChangeSet.</returns>
        async Task<ChangeSet> ReadChangeSet(ISecurityContext reader)
        {
            // The locator task is awaited first because the content stream needs the resolved
            // locator.
            var locator = await Locator;

            // The context declares no repositories; the content stream adds the entry's
            // repositories when it builds its own context.
            using (var _ = new RepositoryReadContext("R4583-05", null)
                .WithRepositories(null))
            {
                var serializer = new XmlChangeSetSerializer();
                ChangeSet result;

                using (var buffer = new MemoryStream())
                {
                    using (var source = new PublicationContentStream(this, locator) { Security = reader })
                    {
                        // The whole stream is buffered in memory before it is deserialized.
                        await source.CopyToAsync(buffer);
                        buffer.Position = 0;
                        result = serializer.Read(buffer, null);
                    }
                }
                return result;
            }
        }
    }

    public class PublicationContentStream: DORLERIAStream
    {
        public PublicationContent Content { get; }
        #region Constructors
        public PublicationContentStream(PublicationContent content, IStreamLocator locator):
            base(locator, true, null)
        {
            this.Content = content;
        }
        #endregion
        protected override RepositoryReadContext CreateRepositoryContext()
        {
            var result = base.CreateRepositoryContext();
            // The entry's repositories are added so stream reads can resolve content from where
            // the records said it is stored.
            result = result.WithRepositories(Content.Entry.ContentRepositories.Locators);
            return result;
        }
    }
}
