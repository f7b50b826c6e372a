/*
 * Turns a stream locator into a flat LocatorData record, writes it in a compact binary form, and
 * reads that form back into a locator. ConvertToLocatorData walks the locator's read instructions
 * and expands nested locators into repository segment records. A thread-local stack of contexts
 * holds the repository URI; locator and segment URIs equal to it are dropped. The binary form is a
 * version byte, a presence bitmap, then only the flagged elements in ascending enum order. Each
 * segment carries its own bitmap and fields, nested locators recurse, and reading mirrors writing
 * in the same order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Common;

using DORLERIA.Diagnostics;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Caching;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.Segments;
using DORLERIA.Streams.Serialization;


namespace DORLERIA.Streams
{
    public class LocatorSerializer
    {
        /// <summary>
        /// The innermost context open on the calling thread, or null when none is open.
        /// </summary>
        protected SerializationContext Context => SerializationContext.Current;

        public IRepositoryLocator DefaultRepository { get; private set; }


        public LocatorSerializer()
        {
        }


        public bool Verbose => Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAStreamLocatorSerializationTraceFlag));

        /// <summary>
        /// Calls are removed at compile time unless VERBOSE is defined where they are made, so
        /// their arguments are not evaluated in other builds. When compiled in, it logs only if
        /// condition is true.
        /// </summary>
        [Conditional("VERBOSE")]
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Common.Log.Create(Common.LogSeverity.network)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
        }

        /// <summary>
        /// Throws ApplicationException when condition is false, with a generic message naming this
        /// class if none is given. The reading code uses it to reject malformed input.
        /// </summary>
        protected void Check(bool condition, string message = null) { if (!condition) throw new ApplicationException(message ?? "M4256-03: CHECK: [" + nameof(LocatorSerializer) + "]."); }


        /// <summary>
        /// The URI is looked up from the serializer's DefaultRepository each time it is read. This
        /// lets a locator stored in the default repository drop its own URI.
        /// </summary>
        private class DefaultSerializationContext : SerializationContext
        {
            protected LocatorSerializer Serializer { get; }

            public override string RepositoryURI => Serializer.DefaultRepository?.Location;

            public DefaultSerializationContext(LocatorSerializer serializer)
            {
                this.Serializer = serializer;
            }
        }

        /// <summary>
        /// Fixed to one repository URI while a locator's segments are converted, so segments in
        /// that same repository drop their URI.
        /// </summary>
        private class RepositorySerializationContent : SerializationContext
        {
            public override string RepositoryURI { get; }

            public RepositorySerializationContent(string repositoryuri)
            {
                this.RepositoryURI = repositoryuri;
            }
        }

        /// <summary>
        /// A per-thread stack: creating an instance pushes it, and disposing pops it. Instances
        /// must be disposed in reverse order of creation on the creating thread, as the using
        /// blocks in ConvertToLocatorData do. Disposing out of order would restore the wrong
        /// parent. Because the stack is thread-local, serializations on other threads do not see
        /// each other's contexts.
        /// </summary>
        protected abstract class SerializationContext : IDisposable
        {
            private static ThreadLocal<SerializationContext> _current = new ThreadLocal<SerializationContext>();

            public static SerializationContext Current => _current.Value;

            public virtual string RepositoryURI { get; }

            public SerializationContext Parent { get; }


            public SerializationContext()
            {
                this.Parent = _current.Value; _current.Value = this;
            }

            public void Dispose()
            {
                Dispose(true); GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                // Restores the parent as current without checking that this instance is still the
                // current one.
                _current.Value = this.Parent;
            }
        }


        /// <summary>
        /// Sets the repository used in two ways: as the baseline for omitting the locator URI on
        /// write, and as the repository handed to LocatorFactory on read. Returns this for
        /// chaining.
        /// </summary>
        public LocatorSerializer WithDefaultRepository(IRepositoryLocator repository)
        {
            this.DefaultRepository = repository; return this;
        }


        public void Serialize(IStreamLocator locator, Stream destination)
        {
            var data = this.ConvertToLocatorData(locator);
            this.SerializeLocatorData(data, destination);
        }

        public void Serialize(LocatorData data, Stream destination)
        {
            this.SerializeLocatorData(data, destination);
        }

        /// <summary>
        /// Serializes into a pooled scratch buffer from CacheStreamManager and returns its contents
        /// as an array; the buffer is disposed on return.
        /// </summary>
        public byte[] SerializeToArray(IStreamLocator locator)
        {
            using (var buffer = CacheStreamManager.Instance.Allocate())
            {
                this.Serialize(locator, buffer);

                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Reads the binary form, then builds a live locator through LocatorFactory, which is given
        /// DefaultRepository for entries whose URI was omitted.
        /// </summary>
        public IStreamLocator Deserialize(Stream source)
        {
            var data = this.DeserializeLocatorData(source);

            // The writer always sets the segment map flag, so a null list means the input lacked
            // it.
            this.Check(data.Segments != null);

            IStreamLocator locator = new LocatorFactory(this.DefaultRepository).Load(data);

            return locator;
        }

        public IStreamLocator Deserialize(byte[] source)
        {
            using (var buffer = new MemoryStream(source))
            {
                return this.Deserialize(buffer);
            }
        }


        /// <summary>
        /// The whole source is first copied into a pooled, seekable buffer, so the range checks on
        /// Length and Position work even for non-seekable sources. The reader is built before the
        /// copy but reads nothing until the position is reset to 0.
        /// </summary>
        public LocatorData DeserializeLocatorData(Stream source)
        {
            using (var buffer = CacheStreamManager.Instance.Allocate())
            using (var reader = new SerializationReader(buffer))
            {
                source.CopyTo(buffer);

                buffer.Position = 0;

                return this.DeserializeLocatorData(reader);
            }
        }


        /// <summary>
        /// Gets the size by serializing into a scratch buffer and discarding it, so it costs a full
        /// serialization. The check keeps the cast to int from overflowing.
        /// </summary>
        public int GetSerializedLength(IStreamLocator locator)
        {
            using (var buffer = CacheStreamManager.Instance.Allocate())
            {
                this.Serialize(locator, buffer);

                this.Check(buffer.Length < int.MaxValue);

                return (int)buffer.Length;
            }
        }


        /// <summary>
        /// Builds the data under two nested contexts. The locator URI is compared against the
        /// default repository, and segment URIs against the locator's own repository. Example: with
        /// the default at A, a locator at B and segments at B, the stored locator URI is B and
        /// every segment URI is null.
        /// </summary>
        public LocatorData ConvertToLocatorData(IStreamLocator locator)
        {
            // Read once and used both as the stored length and as the range read below, which
            // covers the whole content from offset 0.
            var length = locator.ContentLength;

            using (new DefaultSerializationContext(this))
            {
                var data = new LocatorData();

                data.RepositoryURI = this.GetEffectiveRepositoryURI(locator.Repository?.Location);
                data.ContentKey = locator.ContentKey;
                data.ContentLength = length;

                using (new RepositorySerializationContent(locator.Repository?.Location))
                {
                    // ToArray must run inside this using block. SelectMany and ConvertSegment are
                    // lazy, so enumerating after disposal would compare segment URIs against the
                    // outer context instead.
                    data.Segments = locator.Read(0, length)
                        .SelectMany(this.ConvertSegment)
                        .ToArray();
                }

                return data;
            }
        }

        /// <summary>
        /// Returns null when the argument equals the current context's URI or is ".", and otherwise
        /// the argument unchanged. Example: with context URI X, X gives null and Y gives Y. A
        /// context must be open, because Context is null otherwise.
        /// </summary>
        private string GetEffectiveRepositoryURI(string argument) => argument == this.Context.RepositoryURI || "." == argument ? null : argument;

        /// <summary>
        /// Flattens one read instruction into zero or more segment records and recurses through
        /// nested locators. The result is lazy and runs only while the caller enumerates it.
        /// </summary>
        private IEnumerable<SegmentData> ConvertSegment(Common.Segmentation.ReadInstruction<StreamSegment> ri)
        {
            if (ri.Content == null)
            {
                yield break;
            }
            else if (ri.Content is RepositorySegment)
            {
                var sdata = new SegmentData(ri);

                sdata.RepositoryURI = this.GetEffectiveRepositoryURI(sdata.RepositoryURI);

                yield return sdata;
            }
            else if (ri.Content is LocatorSegment lseg)
            {
                // The nested locator is read only over the window this instruction covers,
                // starting at its ContentOffset. No new context is pushed here, so inner URIs are
                // still compared against the outer locator's repository.
                foreach (var ri2 in lseg.Locator.Read(ri.ContentOffset, ri.Length))
                {
                    // Shifts inner file offsets into the outer file's coordinates. For example, an
                    // outer instruction at FileOffset 100 holding an inner one at 20 yields 120.
                    ri2.FileOffset = ri.FileOffset + ri2.FileOffset;

                    foreach (var segment in this.ConvertSegment(ri2)) yield return segment;
                }
            }
            else
            {
                // Other content types, such as buffer, static and reformat segments, have no form
                // in this format and throw.
                throw new NotSupportedException("E4256-02: serializer segment [" + ri.Content?.ToString() + "] was not supported.");
            }
        }


        private void SerializeLocatorData(LocatorData locator, Stream destination)
        {
            using (var writer = new SerializationWriter(destination))
            {
                this.SerializeLocatorData(writer, locator);
            }
        }

        /// <summary>
        /// Writes the version byte 1, the element bitmap, then each flagged element. Nested
        /// locators call this again, so each carries its own version byte and bitmap.
        /// </summary>
        private void SerializeLocatorData(SerializationWriter writer, LocatorData locator)
        {
            var bitmap = new ElementBitmap();

            writer.Write((Byte)1);

            bitmap[ElementCode.ContentKey] = locator.ContentKey != null;
            // A zero length is not written at all, so the reader leaves the field at its initial
            // value.
            bitmap[ElementCode.ContentLength] = 0 < locator.ContentLength;
            // A "." URI is omitted just like null.
            bitmap[ElementCode.RepositoryURI] = locator.RepositoryURI != null && "." != locator.RepositoryURI;
            // Always flagged, so even an empty list is written as a count of 0.
            bitmap[ElementCode.SegmentMap] = true;

            writer.WriteBuffer(bitmap.GetBytes());

            // Enum.GetValues returns values sorted by numeric value, and that fixes the order on
            // the wire. The reader loops the same way, so the case order in the switch does not
            // matter. Renumbering ElementCode would make previously written data unreadable.
            foreach (var code in Enum.GetValues(typeof(ElementCode)).Cast<ElementCode>().Where(e => bitmap[e]))
            {
                switch (code)
                {
                    default: throw new NotSupportedException("E4256-18: element [" + code.ToString() + "] was not supported.");

                    case ElementCode.ContentKey: writer.WriteBuffer(locator.ContentKey); break;
                    case ElementCode.ContentLength: writer.WriteVarInteger(locator.ContentLength); break;
                    case ElementCode.RepositoryURI: writer.Write(locator.RepositoryURI); break;
                    case ElementCode.SegmentMap:
                        {
                            writer.WriteVarInteger(locator.Segments.Length);

                            foreach (var segment in locator.Segments)
                            {
                                this.SerializeSegmentData(writer, segment);
                            }

                            break;
                        }
                }
            }
        }


        private LocatorData DeserializeLocatorData(SerializationReader reader)
        {
            // Throws InsufficientExecutionStackException when the stack runs low. Nested locators
            // make this method and DeserializeSegmentData call each other once per nesting level.
            RuntimeHelpers.EnsureSufficientExecutionStack();

            this.Check(1 == reader.ReadByte(), "E4256-04: incompatible locator format version.");

            var locator = new LocatorData();
            // The bitmap, read with its length prefix, decides which elements follow.
            var bitmap = new ElementBitmap(reader.ReadBuffer());

            foreach (var code in Enum.GetValues(typeof(ElementCode)).Cast<ElementCode>().Where(e => bitmap[e]))
            {
                switch (code)
                {
                    default: throw new NotSupportedException("E4262-39: element [" + code.ToString() + "] was not supported.");

                    case ElementCode.ContentKey: locator.ContentKey = reader.ReadBuffer(); break;
                    case ElementCode.ContentLength: locator.ContentLength = reader.ReadVarInteger(); break;
                    case ElementCode.RepositoryURI: locator.RepositoryURI = reader.ReadString(); break;
                    case ElementCode.SegmentMap:
                    {
                        var rawcount = reader.ReadVarInteger();

                        // Every segment takes at least one byte, the length prefix of its bitmap.
                        // A count larger than the remaining bytes therefore cannot be valid and is
                        // rejected before any segment is read.
                        this.Check(0 <= rawcount && rawcount <= reader.BaseStream.Length - reader.BaseStream.Position, "E4256-16: segment count out of range.");

                        var count = (int)rawcount;

                        // Segments are read strictly in order from the same reader, and ToArray
                        // forces this while the reader is positioned here.
                        locator.Segments = Enumerable.Range(0, count).Select(_ => this.DeserializeSegmentData(reader)).ToArray();
                            break;
                        }
                }
            }

            // A locator with content must have at least one segment. Zero length is accepted even
            // with no segment list.
            this.Check(locator.ContentLength == 0 || 0 < (locator.Segments?.Length ?? 0), "E4256-15: non-empty segment list required.");

            return locator;
        }


        /// <summary>
        /// Writes the segment's own bitmap followed by its flagged fields in ascending SegmentCode
        /// order, mirroring DeserializeSegmentData.
        /// </summary>
        private void SerializeSegmentData(SerializationWriter writer, SegmentData segment)
        {
            var bitmap = new SegmentBitmap();

            // A zero content length is logged. For plain content it is then taken as the file
            // length, so FileLength 4096 with ContentLength 0 is written as ContentLength 4096.
            // Other formats keep 0, which is then left out.
            if (segment.ContentLength == 0)
            {
                Common.Log.CreateDebug().WithHeader("M4301-01: ContentLength = 0 (Format = " + segment.Format.ToString() + "):").WithFormattedData(segment).Submit();

                if (segment.Format == DORLERIA.Streams.Data.SegmentFormat.Content)
                    segment.ContentLength = segment.FileLength;
            }

            // Numbers are flagged only when positive and references only when non-null, so zero
            // and null values take no space.
            bitmap[SegmentCode.FileLength] = 0 < segment.FileLength;
            bitmap[SegmentCode.FileOffset] = 0 < segment.FileOffset;
            bitmap[SegmentCode.ContentKey] = segment.ContentKey != null;
            bitmap[SegmentCode.ContentOffset] = 0 < segment.ContentOffset;
            bitmap[SegmentCode.ContentLength] = 0 < segment.ContentLength;
            bitmap[SegmentCode.StreamOffset] = 0 < segment.StreamOffset;
            bitmap[SegmentCode.StreamLength] = 0 < segment.StreamLength;
            bitmap[SegmentCode.StreamKey] = segment.StreamKey != null;
            bitmap[SegmentCode.CompressionMethod] = CompressionMethod.None != segment.Compression;
            bitmap[SegmentCode.ProtectionMethod] = ProtectionMethod.None != segment.Protection;
            bitmap[SegmentCode.RepositoryURI] = segment.RepositoryURI != null;
            bitmap[SegmentCode.Locator] = segment.Locator != null;
            // Format is written only when it differs from Content.
            bitmap[SegmentCode.Format] = SegmentFormat.Content != segment.Format;

            writer.WriteBuffer(bitmap.GetBytes());

            foreach (var code in Enum.GetValues(typeof(SegmentCode)).Cast<SegmentCode>().Where(e => bitmap[e]))
            {
                switch (code)
                {
                    default: throw new NotSupportedException("E4259-30: segment element " + code.ToString() + " was not supported.");

                    case SegmentCode.Format: writer.WriteVarInteger((int)segment.Format); break;
                    case SegmentCode.FileOffset: writer.WriteVarInteger(segment.FileOffset); break;
                    case SegmentCode.FileLength: writer.WriteVarInteger(segment.FileLength); break;
                    case SegmentCode.ContentKey: writer.WriteBuffer(segment.ContentKey); break;
                    case SegmentCode.ContentOffset: writer.WriteVarInteger(segment.ContentOffset); break;
                    case SegmentCode.ContentLength: writer.WriteVarInteger(segment.ContentLength); break;
                    case SegmentCode.StreamOffset: writer.WriteVarInteger(segment.StreamOffset); break;
                    case SegmentCode.StreamLength: writer.WriteVarInteger(segment.StreamLength); break;
                    case SegmentCode.StreamKey: writer.WriteBuffer(segment.StreamKey); break;
                    case SegmentCode.CompressionMethod: writer.WriteVarInteger((Int32)segment.Compression); break;
                    case SegmentCode.ProtectionMethod: writer.WriteVarInteger((Int32)segment.Protection); break;
                    case SegmentCode.RepositoryURI: writer.Write(segment.RepositoryURI); break;
                    // A nested locator is written inline in full, with its own version byte and
                    // bitmap.
                    case SegmentCode.Locator: this.SerializeLocatorData(writer, segment.Locator); break;
                }
            }
        }

        /// <summary>
        /// Reads a segment bitmap, then fills a new record in ascending SegmentCode order; fields
        /// that are not flagged keep their initial values.
        /// </summary>
        private SegmentData DeserializeSegmentData(SerializationReader reader)
        {
            var bitmap = new SegmentBitmap(reader.ReadBuffer());
            var sdata = new SegmentData();

            foreach (var code in Enum.GetValues(typeof(SegmentCode)).Cast<SegmentCode>().Where(e => bitmap[e]))
            {
                switch (code)
                {
                    default: throw new NotSupportedException("E4256-17: segment element [" + code.ToString() + "] was not supported.");

                    case SegmentCode.FileLength: sdata.FileLength = reader.ReadVarInteger(); break;
                    case SegmentCode.Format: sdata.Format = (SegmentFormat)reader.ReadVarInteger(); break;
                    case SegmentCode.FileOffset: sdata.FileOffset = reader.ReadVarInteger(); break;
                    case SegmentCode.ContentKey: sdata.ContentKey = reader.ReadBuffer(); break;
                    case SegmentCode.ContentOffset: sdata.ContentOffset = reader.ReadVarInteger(); break;
                    case SegmentCode.ContentLength: sdata.ContentLength = reader.ReadVarInteger(); break;
                    case SegmentCode.StreamOffset: sdata.StreamOffset = reader.ReadVarInteger(); break;
                    case SegmentCode.StreamLength: sdata.StreamLength = reader.ReadVarInteger(); break;
                    case SegmentCode.StreamKey: sdata.StreamKey = reader.ReadBuffer(); break;
                    case SegmentCode.CompressionMethod: sdata.Compression = (CompressionMethod)reader.ReadVarInteger(); break;
                    case SegmentCode.ProtectionMethod: sdata.Protection = (ProtectionMethod)reader.ReadVarInteger(); break;
                    case SegmentCode.RepositoryURI: sdata.RepositoryURI = reader.ReadString(); break;
                    // Recurses into the locator reader, which checks the stack depth on entry.
                    case SegmentCode.Locator: sdata.Locator = this.DeserializeLocatorData(reader); break;
                }
            }

            return sdata;
        }
    }
}
