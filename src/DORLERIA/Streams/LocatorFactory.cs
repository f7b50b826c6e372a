/*
 * Builds and loads stream locators. Create(Stream) hashes the source with SHA-256 and maps the
 * whole stream as one static content segment. CreateDeferred wraps another locator's encoded bytes
 * as a locator-data segment over the same content length. Load(LocatorData) rebuilds a segment map
 * from the data, and once per indirection level reads that map as a stream and deserializes the
 * locator inside it before building the final locator. Repository is the fallback whenever segment
 * or locator data names no repository URI.
 */
using System;
using System.IO;
using Common;
using DORLERIA.Repositories;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;

namespace DORLERIA.Streams
{
    public class LocatorFactory
    {
        public IRepositoryLocator Repository { get; }
        public LocatorFactory(IRepositoryLocator repository = null)
        {
            // With no repository given, the locator for "." is used, and it becomes the fallback
            // for every lookup in this class.
            Repository = repository ?? RepositoryManager.Instance.GetRepositoryLocator(".");  // current directory
        }

        #region debugging ...
        /// <summary>
        /// Constant false, so every Trace call in this class is switched off.
        /// </summary>
        protected bool Verbose => false;
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }
        protected void Check(bool condition, string message = null)
        {
            if (!condition) throw new ApplicationException(message ?? "M4256-06: CHECK: [LocatorFactory].");
        }
        #endregion

        #region create new (simple) locator
        // create a locator from a source stream
        public IStreamLocator Create(Stream source)
        {
            // Length is read up front and needs a seekable stream; a failed check throws
            // ApplicationException with the default message.
            Check(source.CanSeek);
            Check(source.CanRead);
            var length = source.Length;

            IStreamLocator locator;

            // The digest becomes the content key, and the single segment covers bytes 0..length of
            // the same source stream object.
            var digest = source.ToSHA256();
            locator = new LocatorBuilder()
                .WithSegment(new Segments.StaticSegment(source, 0, length, SegmentFormat.Content))
                .WithContentKey(digest)
                .Result;

            return locator;
        }
        #endregion

        #region create deferred external locator
        // can be used to defer references
        public IStreamLocator CreateDeferred(IStreamLocator argument, Func<long, bool> condition = null)
        {
            // A null condition defers every locator. The condition receives the encoded byte
            // count: with len => len > 64, a locator that encodes to 40 bytes is returned
            // unchanged.
            var fn = condition ?? new Func<long, bool>(_ => true);
            IStreamLocator locator;
            if (fn(argument.EncodedData.Length))
            {
                // The segment holds the argument's serialized locator, not its content, but is
                // mapped over 0..ContentLength and keeps the content key, so the result describes
                // the same content.
                var segment = new Segments.BufferSegment(argument.EncodedData, SegmentFormat.LocatorData);
                locator = new LocatorBuilder()
                    .WithContentKey(argument.ContentKey)
                    .WithSegment(0, argument.ContentLength, segment)
                    .Result;

                Trace(Verbose, "M4257-06: deferred locator created:", locator.ToDebugString(), argument.ToDebugString());
            }
            else
            {
                locator = argument;
            }
            return locator;
        }
        #endregion

        #region load an existing locator 
        public IStreamLocator Load(LocatorData argument)
        {
            // arguments: indirections ... we recurse into the maps
            StreamSegmentMap map;
            var indirection = argument.IndirectionLevel;
            IStreamLocator locator;

            // Only the outer IndirectionLevel counts. With level 2, the passes with indirection 2
            // and 1 each decode the map's bytes as a nested locator, and the third pass breaks, so
            // the third map is used.
            while (true)
            {
                map = CreateStreamMapFromLocatorData(argument);
                if (indirection-- > 0)
                {
                    using (var stream = new DORLERIAStream(map, true))
                    {
                        var l = new LocatorSerializer().Deserialize(stream);
                        argument = new LocatorSerializer().ConvertToLocatorData(l);
                    }
                }
                else break;
            }

            // Uses the URI of the innermost data. GetRepositoryLocator already maps a null URI to
            // Repository; the ?? also covers the manager returning null.
            var repository = GetRepositoryLocator(argument.RepositoryURI) ?? Repository;
            locator = StreamLocator4252.CreateLocator(repository, map, argument.ContentKey, argument.ContentLength);

            return locator;
        }
        /// <summary>
        /// Delegates to the serializer and supplies this factory's Repository as the default
        /// repository.
        /// </summary>
        public IStreamLocator Load(byte[] encodedlocator)
        {
            return new LocatorSerializer()
                .WithDefaultRepository(Repository)
                .Deserialize(encodedlocator);
        }
        #endregion


        #region locator from segment-map
        // used to construct the stream locator from segments data
        public IStreamLocator Create(StreamSegmentMap map, byte[] contentkey = null, long? contentlength = default)
        {
            // An unfrozen map is copied and the copy is frozen, so the caller's map stays
            // writable; StreamLocator4252 rejects unfrozen maps.
            if (!map.IsFrozen)  // we treat the segment-map as readonly
            {
                map = new StreamSegmentMap(map).Freeze();
            }

            // A null contentlength becomes map.Limit; a null contentkey makes the locator
            // non-persistent.
            var locator = StreamLocator4252.CreateLocator(Repository, map, contentkey, contentlength);

            return locator;
        }
        #endregion

        #region locator from locator-data (aka - deserializer)
        /// <summary>
        /// Each SegmentData is placed at its FileOffset for FileLength bytes and is bound to its
        /// own repository, or to the fallback.
        /// </summary>
        StreamSegmentMap CreateStreamMapFromLocatorData(LocatorData argument)
        {
            var map = new StreamSegmentMap();

            // collect all file-segments
            foreach (var segdat in argument.Segments)
            {
                var repository = GetRepositoryLocator(segdat.RepositoryURI) ?? Repository;
                var segment = new RepositorySegment(repository, segdat);
                map.Write(segdat.FileOffset, segdat.FileLength, 0, segment);
            }

            // Freezing is required because StreamLocator4252 rejects unfrozen maps.
            map.Freeze();

            return map;
        }
        private IRepositoryLocator GetRepositoryLocator(string uri) => uri != null ? RepositoryManager.Instance.GetRepositoryLocator(uri) : Repository;
        #endregion
    }
}
