/*
 * Reads a change set back from a publication. The encoded locator is decoded for the given
 * repository, the stream it points to is opened, and the XML change set is read from it. All
 * overloads lead into the byte-array overload.
 */
using System.IO;
using Common;
using Common.Data;

using DORLERIA.Changes;
using DORLERIA.Publications;
using DORLERIA.Extensions;
using DORLERIA.Serialization;
using DORLERIA.Security;
using DORLERIA.Security.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO;
using DORLERIA.Publications.Data;
using DORLERIA.Replication.Data;

namespace DORLERIA.Replication
    {
    public static class PublicationLoader
        {
        /// <summary>
        /// Nests all elements of the loaded change set under one directory change, named by the
        /// Base32 form of the header's ContentKey. The change set's header is kept through a copy.
        /// </summary>
        public static ChangeSet LoadPublicationChangeSetContainer(this PublicationManifestHeader argument, IRepositoryLocator repository = null)
            {
            ChangeSet cset = LoadPublicationChangeSet(argument.EncodedLocator, argument.ContentType, repository);
            Change change = ChangeSetFactory.Directory(argument.ContentKey.ToBase32());
            change = change.WithElements(cset.Elements);
            cset = cset.CloneHeader().WithElement(change);
            return cset;
            }

        public static ChangeSet LoadPublicationChangeSet(this PublicationManifestHeader argument, IRepositoryLocator repository = null)
            {
            ChangeSet cset = LoadPublicationChangeSet(argument.EncodedLocator, argument.ContentType, repository);
            return cset;
            }

        public static ChangeSet LoadPublicationChangeSet(ChangeSetPublication argument, IRepositoryLocator repository)
            {
            return LoadPublicationChangeSet(argument.EncodedLocator, argument.ContentType, repository);
            }

        public static ChangeSet LoadPublicationChangeSet(byte[] encodedlocator, string contenttype, IRepositoryLocator repository)
            {
            // An unexpected content type only logs a warning, and reading goes on regardless.
            if (contenttype != "x-application/aonrpl-4271-07-03")
                Log.Warning(@"W4395-02: publication content-type " + contenttype.Quote() + " unexpected, ignored.");

            ChangeSet cset;

            IStreamLocator locator = new LocatorFactory(repository).Load(encodedlocator);

            using (DORLERIAStream buffer = new DORLERIAStream(locator, false))
                {
                XmlChangeSetSerializer serializer = new XmlChangeSetSerializer();
                cset = serializer.Read(buffer);
                }

            return cset;
            }
        }
    }
