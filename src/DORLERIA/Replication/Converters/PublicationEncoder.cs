/*
 * Turns stored publication records back into objects, choosing a decoder by the record's content
 * type. Change-set content may be wrapped in a ProtectedPublication, opened with the fixed
 * Protection or with one that ProtectionSource returns for the wrapper's key identifier. Manifest
 * content may be wrapped with a key source that DORLERIACryptogramCache resolves. Each decoder
 * copies publication time and similar fields from the record onto the result. Any failure in
 * Decode is logged as a warning and rethrown as PublicationDecodingException.
 */
using DORLERIA.Exceptions;
using DORLERIA.Publications.Data;
using DORLERIA.Replication.Data;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using Common;
using Security.Interfaces;
using System;
using System.Security.Cryptography;

namespace DORLERIA.Replication.Converters
{
    public class PublicationEncoder
    {
        /// <summary>
        /// Each constructor sets only one of Protection and ProtectionSource; the parameterless
        /// form sets neither.
        /// </summary>
        private ISecurityProtocolProtection Protection { get; }

        private Func<string, ISecurityProtocolProtection> ProtectionSource { get; }

        /// <summary>
        /// A new serializer is created on each access.
        /// </summary>
        public static ReplicationDataSerializer Serializer => new ReplicationDataSerializer();

        public PublicationEncoder(Func<string, ISecurityProtocolProtection> protectionsource) => 
            ProtectionSource = protectionsource;

        public PublicationEncoder(ISecurityProtocolProtection protection = null) =>
            Protection = protection;

        public object Decode(PublicationRecord record)
        {
            try
            {
                switch (record.ContentType)
                {
                    case "x-application/aonrpl-4271-07-03":
                        return DecodeChangeSetPublication(record);
                    case "x-application/aonrpl-4271-07-01":
                        return DecodeCollectionManifest(record.Content, record.PublicationTime);
                    case "x-application/pub-4381-20-02":
                    case "x-application/pub-4381-20-01":
                    case "x-application/colsec-4394-10-01":
                    case "x-application/pub-4504-17-repository":
                    case "x-application/message-4530-05":
                    case "quasadex/group-cert-4535-09":
                        return DecodeManifest(record);
                    // An unknown type throws here and is then wrapped by the catch below like any
                    // other failure.
                    default:
                        throw new ArgumentException("E4367-15: DORLERIA publication content-type " + record.ContentType.Quote() + " was not supported.");
                }
            }
            catch (Exception e)
            {
                // Every exception, key errors included, is logged with the record and then
                // wrapped, so callers see only PublicationDecodingException with the cause as
                // inner exception.
                var log = Log.CreateWarning()
                    .WithHeader("E4401-02: publication decoding error:")
                    .WithFormattedData(new object[] { record })
                    .WithExceptionData(e);
                log.Submit();

                throw new PublicationDecodingException("E4401-02: publication decoding error.", e);
            }
        }

        /// <summary>
        /// Throws ApplicationException when the decoded object is not a T; a null result also goes
        /// to the default case, since a type pattern never matches null.
        /// </summary>
        public T Decode<T>(PublicationRecord record)
        {
            object obj = Decode(record);
            
            switch (obj)
            {
                case T value:
                    return value;

                default:
                    throw new ApplicationException("E4369-10: DORLERIA unexpected [" + obj + "].");
            }
        }

        private CollectionManifestPublication DecodeCollectionManifest(byte[] content, DateTime ptime)
        {
            var cmp = Serializer.DeserializeFromBuffer<CollectionManifestPublication>(content);
            cmp.PublicationTime = ptime;

            return cmp;
        }

        private ChangeSetPublication DecodeChangeSetPublication(PublicationRecord record)
        {
            var content = record.Content;
            // Read as object first so a ProtectedPublication wrapper can be told apart from a
            // plain change set.
            var cso = Serializer.DeserializeFromBuffer<object>(content);

            if (cso is ProtectedPublication ppc)
            {
                // The fixed protection is preferred; ProtectionSource is asked only when none was
                // given. If neither yields one, the key counts as unavailable.
                ISecurityProtocolProtection protection = Protection ?? ProtectionSource?.Invoke(ppc.KeyIdentifier);

                if (protection is null)
                {
                    throw new ProtectionKeyUnavailableException(
                        "E4539-07: protection key " + ppc.KeyIdentifier + "  unavailable.");
                }

                // Unprotecting yields the serialized change set that was inside the wrapper.
                content = protection.UnProtect(ppc.ProtectedContent);
            }

            // The fixed protection is applied only to content that was not wrapped, since a
            // wrapper's content was already opened above.
            if (Protection != null && !(cso is ProtectedPublication))
            {
                content = Protection.UnProtect(content);
            }

            // Time and content type come from the record and overwrite the deserialized values.
            var csp = Serializer.DeserializeFromBuffer<ChangeSetPublication>(content);
            csp.PublicationTime = record.PublicationTime;
            csp.ContentType = record.ContentType;

            return csp;
        }

        public DORLERIA.Publications.Data.PublicationManifestHeader DecodeManifest(PublicationRecord record)
        {
            object obj = Serializer.DeserializeFromBuffer<object>(record.Content);

            // Protected publication support.
            if (obj is ProtectedPublication ppc)
            {
                CryptogramSource cs = ppc.KeySource;

                if (cs is object)
                {
                    // Result blocks until the asynchronous lookup finishes, so DecodeManifest
                    // itself stays synchronous; the unprotect below is waited on the same way.
                    IPublicationProtection pc = 
                        DORLERIACryptogramCache.Lookup(ppc.KeySource).Result;

                    if (pc is object)
                        obj = Serializer.DeserializeFromBuffer<object>(pc.UnProtectContent(ppc.ProtectedContent).Result);
                    else
                        throw new CryptogramProtectedException("E5000-16: unable to decrypt cryptogram.");
                }
                else
                    throw new NotSupportedException("E5000-13: TODO: unprotect protected publication.");
            }

            // After any unwrapping the object must be a manifest header; otherwise
            // ArgumentException.
            if (!(obj is DORLERIA.Publications.Data.PublicationManifestHeader pmh))
                throw new ArgumentException("E5000-14: expected publication-manifest header.");

            // The header keeps its source record, and the record's signatures, time and content
            // key replace the deserialized ones.
            pmh.Record = record;
            pmh.Signatures = record.Signatures;
            pmh.PublicationTime = record.PublicationTime;
            pmh.ContentKey = record.ContentKey;

            return pmh;
        }
    }
}
