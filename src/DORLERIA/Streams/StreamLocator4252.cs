/*
 * Holds an immutable locator: a frozen segment map, a repository list, an optional content key,
 * and a content length that defaults to the map's Limit. Its encoded form is produced by
 * LocatorSerializer on first access to EncodedData and then cached. Instances come only from the
 * two CreateLocator factories, one taking a single repository and one taking a sequence. The
 * locator counts as persistent only when it has a content key and every map entry is a repository
 * segment.
 */
using System;
using System.Linq;
using System.Text;
using Common;
using DORLERIA.Diagnostics;
using DORLERIA.Repositories;

namespace DORLERIA.Streams
{
    internal class StreamLocator4252 : IStreamLocator
    {
        /// <summary>
        /// With the default Lazy mode, serialization runs at most once, even when EncodedData is
        /// read concurrently.
        /// </summary>
        private readonly Lazy<Byte[]> _encodedata;
        private readonly IRepositoryLocator[] _repositories;

        public int ID { get; }

        // the content descriptors
        public byte[] ContentKey { get; }
        public long ContentLength { get; }

        public Byte[] EncodedData => _encodedata.Value;
        public bool IsPersistent => ContentKey != null && Segments.IsPersistent;

        /// <summary>
        /// The first repository in the list; null when the list is empty or holds a null entry.
        /// </summary>
        public IRepositoryLocator Repository => Repositories.FirstOrDefault();
        public System.Collections.Generic.IEnumerable<IRepositoryLocator> Repositories => _repositories;

        public StreamSegmentMap Segments { get; }
        private StreamLocator4252()
        {
            ID = ObjectIDFactory.Allocate();
            _encodedata = new Lazy<byte[]>(() => new LocatorSerializer().SerializeToArray(this));
        }
        private StreamLocator4252(System.Collections.Generic.IEnumerable<IRepositoryLocator> repositories, StreamSegmentMap map, byte[] contentkey = null, long? contentlength = default) : this()
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            if (!map.IsFrozen) throw new ArgumentException("E4300-15: stream-locator requires frozen segment-map.");
            // The sequence is copied into an array; null becomes an empty array.
            _repositories = repositories?.ToArray() ?? new IRepositoryLocator[0];
            ContentKey = contentkey;
            // For example, a map whose Limit is 0x2000 gives ContentLength 0x2000 when no length
            // is passed.
            ContentLength = contentlength ?? map.Limit;
            Segments = map;
        }

        /// <summary>
        /// Note the parameter order: the map comes first here, while the public overload takes the
        /// repository first.
        /// </summary>
        internal static IStreamLocator CreateLocator(StreamSegmentMap map, System.Collections.Generic.IEnumerable<IRepositoryLocator> repositories, byte[] contentkey = null, long? contentlength = default) => new StreamLocator4252(repositories, map, contentkey, contentlength);

        public static IStreamLocator CreateLocator(IRepositoryLocator repository, StreamSegmentMap map, byte[] contentkey = null, long? contentlength = default) => new StreamLocator4252(new[] { repository }, map, contentkey, contentlength);

        public override string ToString() => $"StreamLocator({ID})";
        public string ToDebugString()
        {
            var text = new StringBuilder();
            text.Append($"StreamLocator({ID})");
            text.AppendLine();

            if (ContentKey != null)
            {
                text.Append($" ContentKey:    {DigestFormatter.To20String(ContentKey)}");
                text.AppendLine();
            }
            text.Append($" ContentLength: {ContentLength} (0x{ContentLength:X})");
            text.AppendLine();
            if (Repository != null)
            {
                text.Append($" RepositoryURI: {Repository.Location}");
                text.AppendLine();
            }

            text.AppendLine($" IsPersistent:  {IsPersistent}");
            // Prints the map as a half-open hex range [start..limit[ followed by one line per
            // segment.
            text.AppendLine($" SegmentMap:    [{Segments.Start:X6}..{Segments.Limit:X6}[ {Segments.SegmentCount} segments(s):");
            text.Append($"{Segments.ToDebugString()}");

            return text.ToString();
        }
        /// <summary>
        /// Delegates to the map, returning the read instructions that cover offset..offset+length.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Common.Segmentation.ReadInstruction<StreamSegment>> Read(long offset, long length)
        {
            return Segments.Read(offset, length);
        }
    }
}
