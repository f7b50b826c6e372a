/*
 * Converts four replication record types (collection manifests, change sets, publication manifest
 * headers and protected publications) to and from a tagged binary form. A record is a type tag,
 * then tag/value pairs for its fields, then an EndOfRecord tag, and absent optional fields are
 * left out entirely. Writing runs from SerializeToArray through SerializeToStream to
 * SerializeToWriter. Reading runs from DeserializeFromBuffer through a MemoryStream and a
 * CryptoStream over the identity transform from AcquireProtection into DeserializeFromReader,
 * which accepts fields in any order and rejects tags it does not expect.
 */
using Common;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DORLERIA.Streams.Serialization;
using DORLERIA.Security.Data;
using DORLERIA.Replication.Data;
using DORLERIA.Replication;
using DORLERIA.Security.Streams;
using DORLERIA.Publications.Data;

namespace DORLERIA.Replication
{
    /// <summary>
    /// Serializes and deserializes arguments to replication.
    /// </summary>
    [IncludeType(typeof(ReplicationSerializerExtensions))]
    public class ReplicationDataSerializer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReplicationDataSerializer"/> class.
        /// </summary>
        public ReplicationDataSerializer()
        {
        }

        /// <summary>
        /// Serialize the <paramref name="argument"/> to an in-memory byte array
        /// </summary>
        /// <param name="argument">the argument</param>
        /// <returns>byte[] representing the serialized argument</returns>
        public byte[] SerializeToArray(object argument)
        {
            byte[] result;
            using (MemoryStream stream = new MemoryStream())
            {
                SerializeToStream(stream, argument);
                // SerializeToStream has already disposed its writer at this point, so the array is
                // taken after the whole record, including the EndOfRecord tag, has been written.
                result = stream.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Serializes the argument to the provided stream
        /// </summary>
        /// <param name="stream">the target stream</param>
        /// <param name="argument">the argument</param>
        public void SerializeToStream(Stream stream, object argument)
        {
            // Each call writes exactly one record through a fresh writer that is disposed when the
            // record is finished.
            using (SerializationWriter writer = new SerializationWriter(stream))
            {
                SerializeToWriter(writer, argument);
            }
        }

        /// <summary>
        /// Serializes the argument to the provided <paramref name="writer"/>
        /// </summary>
        /// <param name="writer">the serialization writer</param>
        /// <param name="argument">the argument</param>
        public void SerializeToWriter(SerializationWriter writer, object argument)
        {
            // The runtime type picks the layout; an unsupported type throws before anything is
            // written.
            switch (argument)
            {
                case CollectionManifestPublication cm:
                    writer.WriteTag(ReplicationElementTag.CollectionManifest4381);
                    // CollectionURI is required, so a null or blank value throws after the
                    // CollectionManifest4381 tag has already gone out. Repositories and
                    // PublicationTime are not written and do not survive a round trip.
                    SerializeString(writer, ReplicationElementTag.CollectionURI, cm.CollectionURI, false);
                    SerializeString(writer, ReplicationElementTag.DisplayName, cm.DisplayName, true);
                    break;
                case ChangeSetPublication cs:
                    writer.WriteTag(ReplicationElementTag.ChangeSet);
                    // Sender, PublicationTime and ContentType are not written, so they come back
                    // unset after deserialization.
                    SerializeString(writer, ReplicationElementTag.UserName, cs.Author, true);
                    SerializeString(writer, ReplicationElementTag.ChangeSetIdentifier, cs.ChangeSetIdentifier, true);
                    // An unset time is omitted rather than written, and the reader then leaves the
                    // field at its default, so the round trip still holds.
                    if (cs.ChangeSetTime != default(DateTime))
                    {
                        writer.WriteTag(ReplicationElementTag.ChangeSetTime);
                        writer.WriteDateTime(cs.ChangeSetTime);
                    }
                    // The locator is written unconditionally, without the null check that
                    // SerializeBuffer applies to optional buffers.
                    writer.WriteTag(ReplicationElementTag.Locator);
                    writer.WriteBuffer(cs.EncodedLocator);
                    break;
                case PublicationManifestHeader mh:
                    writer.WriteTag(ReplicationElementTag.Manifest);
                    // The header's URI reuses the CollectionURI tag, and all four of its fields
                    // are optional.
                    SerializeString(writer, ReplicationElementTag.CollectionURI, mh.URI, true);
                    SerializeString(writer, ReplicationElementTag.ContentType, mh.ContentType, true);
                    SerializeBuffer(writer, ReplicationElementTag.PublicationKey, mh.PublicationKey, true);
                    SerializeBuffer(writer, ReplicationElementTag.Locator, mh.EncodedLocator, true);
                    break;
                case ProtectedPublication pp:
                    writer.WriteTag(ReplicationElementTag.ProtectedPublication);
                    SerializeString(writer, ReplicationElementTag.KeyIdentifier, pp.KeyIdentifier, true);
                    // Key source fields are written only when KeySource is present. The locations
                    // are joined with ';' into one string, so ["r1","r2"] is stored as "r1;r2".
                    SerializeBuffer(writer, ReplicationElementTag.ContentKey, pp.KeySource?.ContentKey, true);
                    SerializeString(writer, ReplicationElementTag.RepositoryLocations, pp.KeySource?.Locations?.ToSeparatorList(";"), true);
                    SerializeBuffer(writer, ReplicationElementTag.Content, pp.ProtectedContent, true);
                    break;
                default:
                    throw new NotSupportedException($"E4266-05: DORLERIA replication could not serialize [{argument}].");
            }
            // Every supported record ends with this tag, and each read loop stops only when it
            // sees it.
            writer.WriteTag(ReplicationElementTag.EndOfRecord);
        }

        /// <summary>
        /// Iterate the records in a serialization reader to produce the deserialized argument
        /// </summary>
        /// <param name="reader">a serialization reader</param>
        /// <returns>the deserialized argument</returns>
        public T DeserializeFromReader<T>(SerializationReader reader)
        {
            object result;
            // The first tag selects the record type. The inner loops then read tag/value pairs
            // until EndOfRecord, and a repeated tag overwrites the earlier value.
            var tag = reader.ReadTag();
            switch (tag)
            {
                case ReplicationElementTag.CollectionManifest4381:      // use constant tag to explictly break if 4381 changes
                    var cm = new CollectionManifestPublication();
                    while (ReplicationElementTag.EndOfRecord != (tag = reader.ReadTag()))
                    {
                        switch (tag)
                        {
                            // Strings were trimmed when written, so a value of " a " comes back as
                            // "a".
                            case ReplicationElementTag.CollectionURI: cm.CollectionURI = reader.ReadString(); break;
                            case ReplicationElementTag.DisplayName: cm.DisplayName = reader.ReadString(); break;
                            default: throw UnacceptedTag(tag);
                        }
                    }
                    result = cm;
                    break;
                case ReplicationElementTag.ChangeSet:
                    var cs = new ChangeSetPublication();
                    while (ReplicationElementTag.EndOfRecord != (tag = reader.ReadTag()))
                    {
                        switch (tag)
                        {
                            case ReplicationElementTag.ChangeSetIdentifier: cs.ChangeSetIdentifier = reader.ReadString(); break;
                            // If the tag is absent, ChangeSetTime keeps its default value, which
                            // matches the writer skipping a default time.
                            case ReplicationElementTag.ChangeSetTime: cs.ChangeSetTime = reader.ReadDateTime(); break;
                            case ReplicationElementTag.UserName: cs.Author = reader.ReadString(); break;
                            case ReplicationElementTag.Locator: cs.EncodedLocator = reader.ReadBuffer(); break;
                            default: throw UnacceptedTag(tag);
                        }
                    }
                    result = cs;
                    break;
                case ReplicationElementTag.Manifest:
                    var mh = new PublicationManifestHeader();
                    while (ReplicationElementTag.EndOfRecord != (tag = reader.ReadTag()))
                    {
                        switch (tag)
                        {
                            case ReplicationElementTag.CollectionURI: mh.URI = reader.ReadString(); break;
                            case ReplicationElementTag.ContentType: mh.ContentType = reader.ReadString(); break;
                            case ReplicationElementTag.Locator: mh.EncodedLocator = reader.ReadBuffer(); break;
                            case ReplicationElementTag.PublicationKey: mh.PublicationKey = reader.ReadBuffer(); break;
                            default: throw UnacceptedTag(tag);
                        }
                    }
                    result = mh;
                    break;
                case ReplicationElementTag.ProtectedPublication:
                    var pp = new ProtectedPublication();
                    while (ReplicationElementTag.EndOfRecord != (tag = reader.ReadTag()))
                    {
                        switch (tag)
                        {
                            case ReplicationElementTag.KeyIdentifier: pp.KeyIdentifier = reader.ReadString(); break;
                            case ReplicationElementTag.Content: pp.ProtectedContent = reader.ReadBuffer(); break;
                            case ReplicationElementTag.ContentKey:
                                // KeySource is created by whichever of ContentKey or
                                // RepositoryLocations appears first. A record with neither leaves
                                // KeySource null, which mirrors a null source on write.
                                pp.KeySource = pp.KeySource ?? new CryptogramSource();
                                pp.KeySource.ContentKey = reader.ReadBuffer();
                                break;
                            case ReplicationElementTag.RepositoryLocations:
                                pp.KeySource = pp.KeySource ?? new CryptogramSource();
                                // Splitting reverses the join on write, so "r1;r2" yields the list
                                // ["r1","r2"].
                                pp.KeySource.Locations = reader.ReadString().Split(new[] { ';' }).ToList();
                                break;
                            default: throw UnacceptedTag(tag);
                        }
                    }
                    result = pp;
                    break;
                default:
                    throw UnacceptedTag(tag);
            }
            // The type is checked only after the whole record has been read. Asking for the wrong
            // T still consumes the record and then throws ArgumentException.
            if (result is T typed)
                return typed;
            else
                throw new ArgumentException($"E4270-06: serializer expected [{typeof(T).Name}], got [{result}].");
        }

        /// <summary>
        /// Deserializes an argument from a <see cref="Stream"/>
        /// </summary>
        /// <param name="stream">the stream source</param>
        /// <returns>the deserialized argument</returns>
        public T DeserializeFromStream<T>(Stream stream)
        {
            T op;
            // AcquireProtection(false) returns an identity transform, so the CryptoStream passes
            // bytes through unchanged. The nested usings dispose the reader, the crypto stream and
            // the transform in reverse order, and disposing the CryptoStream also closes the
            // caller's stream.
            using (ICryptoTransform protection = AcquireProtection(false))
            {
                using (CryptoStream cryptstream = new CryptoStream(stream, protection, CryptoStreamMode.Read))
                {
                    using (SerializationReader reader = new SerializationReader(cryptstream))
                    {
                        op = this.DeserializeFromReader<T>(reader);
                    }
                }
            }
            return op;
        }

        /// <summary>
        /// Deserializes an argument from a byte array
        /// </summary>
        /// <param name="buffer">the byte array that contains the complete serialized operation.</param>
        /// <returns>the operation</returns>
        public T DeserializeFromBuffer<T>(byte[] buffer)
        {
            T result;
            using (MemoryStream ms = new MemoryStream(buffer))
            {
                // Only the first record in the buffer is read, and any bytes after its EndOfRecord
                // tag are ignored.
                result = DeserializeFromStream<T>(ms);
            }
            return result;
        }

        /// <summary>
        /// Deserializes an argument from a byte array
        /// </summary>
        /// <param name="buffer">the byte array that contains the complete serialized operation.</param>
        /// <param name="result">the resulting argument</param>
        public void DeserializeFromBuffer<T>(byte[] buffer, out T result)
        {
            // This overload lets T be inferred from the type of the out variable.
            result = DeserializeFromBuffer<T>(buffer);
        }

        /// <summary>
        /// Acquires the protection transform for the serialized data
        /// </summary>
        /// <param name="protecting">true if protecting or false if decrypting</param>
        /// <returns>an <see cref="ICryptoTransform"/> instance</returns>
        private ICryptoTransform AcquireProtection(bool protecting)
        {
            // this is the naked-data serialization service -- no protection.
            return new ProtectionIdentityTransform();
        }

        /// <summary>
        /// A string that is null or whitespace is either skipped, leaving no tag at all, or, when
        /// the field is required, rejected with ApplicationException.
        /// </summary>
        private void SerializeString(SerializationWriter writer, ReplicationElementTag tag, string value, bool optional= false)
        {
            string svalue = NormalizeString(value);
            if (svalue != null)
            {
                writer.WriteTag(tag);
                writer.Write(svalue);
            }
            else if (!optional)
                throw new ApplicationException($"E4266-20: element {tag} required.");
        }

        /// <summary>
        /// Only null counts as absent here, so an empty array is still written with its tag.
        /// </summary>
        private void SerializeBuffer(SerializationWriter writer, ReplicationElementTag tag, byte [] data, bool optional=false)
        {
            if (data is byte[] bvalue)
            {
                writer.WriteTag(tag);
                writer.WriteBuffer(bvalue);
            }
            else if (!optional)
                throw new ApplicationException($"E4381-13: element {tag} required.");
        }

        private string NormalizeString(string argument)
        {
            // For example, "  x " becomes "x", while "   " and "" become null and are treated as
            // missing.
            return string.IsNullOrWhiteSpace(argument) ? null : argument.Trim();
        }

        /// <summary>
        /// The helper throws the ArgumentException itself, so at call sites such as `throw
        /// UnacceptedTag(tag)` the outer throw is never reached.
        /// </summary>
        private Exception UnacceptedTag(ReplicationElementTag tag)
        {
            throw new ArgumentException($"E4266-09: serialization tag [{tag}] was not accepted.");
        }
    }
}
