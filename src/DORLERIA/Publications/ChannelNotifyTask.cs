/*
 * Publishes a notice pointing at a stored change set. The constructor fixes an ACL that grants
 * read to the channel's user name, sets the default attachment index and content type, and adds
 * one anchor made by ToSHA256 of the channel URI. Begin runs Work in the background and hands any
 * exception to SetComplete. Work builds a manifest header around the change-set locator, turns it
 * into write parameters with the ACL and Protection, and stores the repository's write result.
 */
using DORLERIA.Publications.Abstract;
using DORLERIA.Publications.Data;
using Common;
using DORLERIA.Replication;
using DORLERIA.Security;
using DORLERIA.Streams;
using Security.Context;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DORLERIA.Publications
{
    public class ChannelNotifyTask : PublisherTask<PublicationResult>
    {
        public PublicationACL ACL { get; }

        public ISecurityContext Actor { get; }

        protected ChannelParameters CP { get; }
        
        protected IStreamLocator ChangeSetLocator { get; }

        public string ContentIndex { get; set; }
        public string ContentTypeAttachment { get; set; }

        public string PublicationIdentifier { get; set; }

        public DateTime PublicationTime { get; set; }

        public IPublicationProtection Protection { get; }

        public ChannelNotifyTask(
            ChannelParameters cp, ISecurityContext actor, 
            IStreamLocator pcsetlocator, IPublicationProtection protection) : base(actor, cp.Repositories.First())
        {
            CP = cp;
            Actor = actor ?? 
                throw new ArgumentNullException(nameof(actor));
            ChangeSetLocator = pcsetlocator;

            ContentIndex = ".";
            ContentTypeAttachment = "x-application/message-4530-05";

            ACL = new PublicationACL(
                ).WithEntry(cp.Security.UserName,
                PublicationPermission.read);

            Protection = protection;

            AddAnchor(PublicationOperations.GetChannelURI(cp).ToSHA256());
        }

        public override void Begin()
		{
			// On success t.Exception is null, so SetComplete gets null; on failure it gets the
			// AggregateException from Work.
			Work().ContinueWith(t => SetComplete(t.Exception));
		}

		private async Task Work()
		{
			Repository.GetRepositoryService<IPublicationService>(out IPublicationService publisher, Security);

            // PublicationTime.
            PublicationTime = default == PublicationTime ? UniqueTimeSource.GetUniqueTime()
                    : PublicationTime;

			var pmheader = new Data.PublicationManifestHeader()
			{
                EncodedLocator = ChangeSetLocator.EncodedData,
                ContentType = "x-application/aonrpl-4271-07-03",
				PublicationKey = PublicationIdentifier?.ToSHA256(),
                PublicationTime = PublicationTime
			};

			var wparam = await PublicationFactory.GetPublicationWriteParameters(pmheader, ACL, Protection);

			// These overwrite whatever the factory put in the write parameters.
			wparam.ContentType = ContentTypeAttachment;
			wparam.AttachmentIndex = ContentIndex;
			wparam.Anchors = Anchors;

			Result = await publisher.Write(wparam, Actor);
		}
    }
}
