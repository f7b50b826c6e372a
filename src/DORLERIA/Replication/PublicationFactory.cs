/*
 * Builds the write parameters used to publish replication data. A change set is first serialized
 * as XML into a buffer stream and stored through the repository manager's writer, which yields a
 * stream locator. The locator is then wrapped with the change set's identifier, time and author in
 * a ChangeSetPublication and serialized with the shared ReplicationDataSerializer. If the factory
 * holds a protection, those bytes are protected and tagged with the key identifier. A separate
 * static path serializes a publication manifest header, optionally wraps it with an
 * IPublicationProtection, keys it by SHA-256 and applies an ACL.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using Common.Data;

using Security.Interfaces;

using DORLERIA.Changes;
using DORLERIA.Publications;
using DORLERIA.Extensions;
using DORLERIA.Serialization;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Repositories.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO;
using DORLERIA.Publications.Data;

using DORLERIA.Replication.Data;

namespace DORLERIA.Replication
    {
    public class PublicationFactory
        {
        /// <summary>
        /// Shared by every instance and by the static methods.
        /// </summary>
        protected static readonly ReplicationDataSerializer Serializer = new ReplicationDataSerializer();

        protected string KeyIdentifier { get; }
        protected ISecurityProtocolProtection Protection { get; }

        private static IRepositoryManager RM => DORLERIA.Repositories.RepositoryManager.Instance;

        /// <summary>
        /// Both arguments may be omitted. Without protection, publications are written unprotected
        /// with a warning; with protection, a key identifier is required at write time.
        /// </summary>
        public PublicationFactory(ISecurityProtocolProtection protection = default(ISecurityProtocolProtection), string keyid = null)
            {
            Protection = protection;
            KeyIdentifier = keyid;
            }

        protected void Warning(bool condition, string message, params object[] data)
            {
            if (condition)
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", "DORLERIAReplicationDA", message).WithData(data).Submit();
            }
        /// <summary>
        /// Throws ApplicationException with the given message, or with a generic one when none is
        /// supplied.
        /// </summary>
        protected void Check(bool condition, string message = null)
            {
            if (!condition)
                throw new ApplicationException(message ?? "M4539-06: publication factory CHECK.");
            }

        /// <summary>
        /// Uses the locator and change-set fields already carried by a pulled stream record,
        /// without serializing the change set again.
        /// </summary>
        public PublicationWriteParameters GetPublicationWriteParameters(StreamReplicationStatus srs)
            {
            ChangeSetPublication publication = CreateChangeSetPublication(srs.Locator, srs.ChangeSetIdentifier, srs.ChangeSetTime, srs.Author);

            PublicationWriteParameters wparam = GetPublicationWriteParameters(publication);

            return wparam;
            }

        public PublicationWriteParameters GetPublicationWriteParameters(ChangeSetPublication publication)
            {
            PublicationWriteParameters r = new PublicationWriteParameters();
            // This is the same content type that PublicationLoader checks when it reads a change
            // set back.
            r.ContentType = "x-application/aonrpl-4271-07-03";

            byte[] plainbytes = Serializer.SerializeToArray(publication);

            // Without protection, the plain serialized bytes are published and a warning is logged
            // on every call.
            if (Protection is null)
                {
                Warning(true, "W4398-04: unprotected change-set publication.");
                r.Content = plainbytes;
                }
            else
                {
                r.Content = CreateProtectedPublication(plainbytes);
                }

            return r;
            }

        /// <summary>
        /// This method is static, so the Protection parameter here has nothing to do with the
        /// instance property. The manifest header is serialized. With protection, those bytes are
        /// protected, wrapped with the content key and a copy of the key's locations, and
        /// serialized again.
        /// </summary>
        public static async Task<PublicationWriteParameters> GetPublicationWriteParameters(PublicationManifestHeader pmheader, PublicationACL acl = null, IPublicationProtection Protection = null)
            {
            PublicationWriteParameters result = new PublicationWriteParameters();

            if (Protection is IPublicationProtection)
                {
                byte[] protectedcontent = await Protection.ProtectContent(Serializer.SerializeToArray(pmheader));

                ProtectedPublication protpub = new ProtectedPublication();
                protpub.KeySource = new CryptogramSource();
                protpub.KeySource.ContentKey = Protection.CryptogramContentKey;
                protpub.KeySource.Locations = Protection.Locations.ToList();
                protpub.ProtectedContent = protectedcontent;

                result.Content = Serializer.SerializeToArray(protpub);
                }
            else
                {
                result.Content = Serializer.SerializeToArray(pmheader);
                }

            // ContentKey is the SHA-256 of the final content, so the protected and unprotected
            // forms of one header get different keys.
            result.ContentKey = result.Content.ToSHA256();

            ApplyAccessControl(result, acl);

            return result;
            }

        public ChangeSetPublication CreateChangeSetPublication(ChangeSet cset)
            {
            // Blocks on the asynchronous write until the change set is stored.
            IStreamLocator locator = SerializeChangeSetToLocator(cset).Result;

            // A missing change time becomes DateTime's default, and an author that is not a string
            // becomes null.
            ChangeSetPublication result = CreateChangeSetPublication(locator, cset.ID, cset.ChangeTime.GetValueOrDefault(), cset.Author as string);

            return result;
            }

        public ChangeSetPublication CreateChangeSetPublication(IStreamLocator locator, string changesetid, DateTime changesettime, string author)
            {
            ChangeSetPublication r = new ChangeSetPublication();
            r.ChangeSetIdentifier = changesetid;
            r.ChangeSetTime = changesettime;
            r.EncodedLocator = locator.EncodedData;
            r.Author = author;
            return r;
            }

        /// <summary>
        /// Entries are grouped by permission, and each group replaces the matching reader, writer
        /// or owner list with its UPNs. A null acl changes nothing. A permission with no entries
        /// leaves its list untouched, and other permission values are ignored.
        /// </summary>
        public static void ApplyAccessControl(PublicationWriteParameters result, PublicationACL acl)
            {
            if (acl is PublicationACL)
                {
                foreach (var group in acl.Entries.GroupBy(e => e.Permission))
                    {
                    switch (group.Key)
                        {
                        case PublicationPermission.read:

                            result.Readers = group.Select(u => u.UPN).ToList();

                            break;

                        case PublicationPermission.write:

                            result.Writers = group.Select(u => u.UPN).ToList();

                            break;

                        case PublicationPermission.owner:

                            result.Owners = group.Select(u => u.UPN).ToList();

                            break;
                        }
                    }
                }
            }

        /// <summary>
        /// Writes the XML form into a new DORLERIAStream and asks the repository writer to store
        /// it. The buffer stays open until the write has finished and is disposed afterwards.
        /// </summary>
        public static async Task<IStreamLocator> SerializeChangeSetToLocator(ChangeSet cset)
            {
            IStreamLocator locator;
            using (DORLERIAStream buffer = new DORLERIAStream())
                {
                XmlChangeSetSerializer serializer = new XmlChangeSetSerializer();
                serializer.Write(cset, buffer);
                locator = await RM.GetWriter().WriteAsync(buffer.Locator);
                }

            return locator;
            }

        /// <summary>
        /// A key identifier must be present before protecting. The result is the serialized
        /// ProtectedPublication carrying the key identifier, not the raw protected bytes.
        /// </summary>
        private byte[] CreateProtectedPublication(byte[] plaincontent)
            {
            Check(KeyIdentifier is string, "E4539-05: key-identifier required.");

            ProtectedPublication pp = new ProtectedPublication();
            pp.ProtectedContent = Protection.Protect(plaincontent);
            pp.KeyIdentifier = KeyIdentifier;

            return Serializer.SerializeToArray(pp);
            }
        }
    }
