/*
 * Describes one message as read back: content and publication keys, its collection and
 * conversation, reply and forward links, recipient, signer and signature state, timestamps,
 * display text, intent, origin and the underlying publication record.
 */
using System;

namespace DORLERIA.Publications.Data
{
    #region MessageResult

    public class MessageResult
    {
        /// <summary>
        /// The content-digest of the message publication.
        /// </summary>
        public byte[] ContentKey;

        /// <summary>
        /// The smallest address of the conversation in terms of merkle-ancestorship.
        /// </summary>
        public string ConversationRoot;

        public string CollectionURI;

        public string CollectionTemplate;

        public MessageDisposition Disposition;

        public string ForwardedFrom;

        public string InResponseTo;

        public DateTime LastModified;

        public byte[] PublicationKey;

        public string PublicationIdentifier;

        public DateTime PublicationTime;

        public string Recipient;

        public string SignerUserName;

        public SignatureDisposition SignatureDisposition;

        public string DisplayName;

        public string Description;

        public string MessageIntent;

        public PublicationRecord Record;

        public MessageOrigin Origin;
    }
    #endregion
}
