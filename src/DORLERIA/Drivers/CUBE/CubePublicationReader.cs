/*
 * Pages through the publications attached under one anchor key in a CUBE repository and turns them
 * into publication records. ReadNext builds a query from the reader's content type, direction and
 * After/Before window. It converts every returned attachment and its signatures concurrently, then
 * moves one window bound to the last attachment so the next call continues from there. Signature
 * checks go to the driver with the reader's certificate resolver. Each call reads and rewrites
 * After or Before, so calls are meant to run one after another.
 */
using DORLERIA.Drivers.CUBE.Data;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;

using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Security;

using Security.Context;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Drivers.CUBE
{
    internal class CubePublicationReader : IPublicationEnumerator
    {
        public byte[] AnchorKey
        {
            get;
        }

        public DateTime After
        {
            get;
            set;
        }

        public DateTime Before
        {
            get;
            set;
        }

        protected ICUBE4365Client Client => Driver.Client;
        public String ContentType
        {
            get;
            set;
        }

        private CubeRepositoryDriver Driver
        {
            get;
        }

        /// <summary>
        /// Picks the query direction and which bound ReadNext advances. It starts false, so a new
        /// reader reads in reverse unless a caller sets it.
        /// </summary>
        public bool Forward
        {
            get;
            set;
        }

        private ICertificateResolver Resolver
        {
            get;
        }

        /// <summary>
        /// After and Before stay at DateTime.MinValue, and Forward at false, until a caller sets
        /// them.
        /// </summary>
        public CubePublicationReader(CubeRepositoryDriver driver, ICertificateResolver resolver, byte[] anchorkey, String contenttype)
        {
            Driver = driver;

            AnchorKey = anchorkey;
            ContentType = contenttype;

            Resolver = resolver;
        }

        public async Task<PublicationRecord[]> ReadNext(Int32 chunksize = 0)
        {
            QueryRequest request = new QueryRequest();

            request.AnchorKey = AnchorKey;
            request.Parameters = new QueryParameters();
            // The chunk size goes through unchanged as the fetch count.
            request.Parameters.Fetch = chunksize;
            request.Parameters.ContentType = ContentType;
            request.Parameters.Direction = Forward ? QueryDirection.Forward : QueryDirection.Reverse;
            request.Parameters.After = After;
            request.Parameters.Before = Before;

            QueryResponse response = await Client.Query(request);

            // A response without attachments gives an empty page instead of a null reference.
            List<AttachResult> attachments = response.Attachments ?? new List<AttachResult>();

            IEnumerable<Task<PublicationRecord>> tasks = attachments.Select(this.ConvertPublication);

            // Task.WhenAll keeps results in attachment order.
            PublicationRecord[] temporary = await Task.WhenAll(tasks);

            // QualifyPublication yields each record exactly once, so every record is kept in its
            // order.
            PublicationRecord[] results = temporary.SelectMany(this.QualifyPublication).ToArray();

            // Going forward, the cursor takes the last attachment's InsertTime; going back, it
            // takes the UpdateTime. For example, a forward page ending with an attachment inserted
            // at time T sets After to T. An empty page moves the bound to DateTime.MaxValue or
            // DateTime.MinValue.
            if (Forward)
            {
                After = attachments.LastOrDefault()?.InsertTime ?? DateTime.MaxValue;
            }
            else
            {
                Before = attachments.LastOrDefault()?.UpdateTime ?? DateTime.MinValue;
            }

            return results;
        }

        private async Task<PublicationRecord> ConvertPublication(AttachResult e)
        {
            PublicationRecord result = new PublicationRecord
            {
                AnchorKey = this.AnchorKey,
                RepositoryLocation = Client.Location,
                PublicationTime = e.InsertTime,

                ContentIndex = e.ContentIndex,
                ContentType = e.ContentType,
                ContentKey = e.ContentKey,
                Content = e.Content
            };

            IEnumerable<Task<PublicationSignature>> tasks = e.Signatures
                    .Select(u => ConvertSignature(e, u));

            // Signatures that fail validation come back as null and are dropped (unvalidated ones
            // stay). The record is still returned, even if none of its signatures remain.
            result.Signatures = (await Task.WhenAll(tasks))
                    .Where(s => s != null)
                    .ToList();

            return result;
        }

        private IEnumerable<PublicationRecord> QualifyPublication(PublicationRecord argument)
        {
            yield return argument;
        }

        private async Task<PublicationSignature> ConvertSignature(AttachResult attachment, AttachmentSignature signature)
        {
            // Example: the name "signer" with key identifier "K1" becomes "signer/K1". A name
            // already holding "/" or a missing identifier leaves the name as is, and a null name
            // stays null.
            PublicationSignature result = new PublicationSignature();

            // The signer as its security context names it ("name/KEYID"): the host keeps the
            // signer's name and key identifier apart.
            result.UserName = signature.KeyIdentifier != null && signature.UserName?.Contains("/") == false
                ? signature.UserName + "/" + signature.KeyIdentifier
                : signature.UserName;

            result.OriginalData = new CubeSignatureData
            {
                AnchorKey = AnchorKey,
                Attachment = attachment,
                Signature = signature
            };

            // Validation is handed to the driver together with this reader's resolver, which
            // supplies the certificates. Without a resolver the signature stays Unvalidated and
            // is kept for its reader to validate.
            bool signaturevalid = await Driver.ValidateSignature(result, Resolver);

            // A failed check drops the signature only when the driver set a disposition. A false
            // result that leaves it Unvalidated keeps it.
            if (!signaturevalid && result.Disposition != SignatureDisposition.Unvalidated)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Verifies one signature directly. The security context becomes the attachment signer, and
        /// the attachment is wrapped with the reader's AnchorKey into its to-be-signed form. The
        /// formatter then checks the signature against it.
        /// </summary>
        private Boolean ValidateSignature(Byte[] anchorKey, AttachResult attachment, AttachmentSignature signature, ISecurityContext signercontext)
        {
            IAttachmentSigner signer = new CubeAttachmentSigner(signercontext);
            AttachmentToBeSigned secureattachment = new AttachmentToBeSigned(AnchorKey, attachment);
            return new AttachmentSignatureFormatter(signer).VerifySignature(secureattachment, signature);
        }
    }
}
