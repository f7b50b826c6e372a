using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Common;
using Common.Stateful;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Security.Abstract;
using Serialization.BER;

namespace BRIVOTEC.Security.P4759
{
    /// <summary>
    /// Common part of both sides of the P4759 handshake: nonces, the BER forms of the challenge,
    /// response and ticket, and their CMS wrapping (signed, and enveloped to a recipient once its
    /// certificate is known).
    /// </summary>
    public abstract class P4759AuthBase : StatefulObject, IAuthenticationProtocol
    {
        public const int NonceByteLength = 32;

        protected byte[] _nonceC;
        protected byte[] _nonceH;
        protected byte[] _secretC;
        protected byte[] _secretH;

        protected IAuthenticationProtocolHost Host { get; }

        protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(P4759IOTraceFlag));

        public bool IsCompleted => State is Completed;

        protected P4759AuthBase(IAuthenticationProtocolHost host)
        {
            Host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public abstract byte[] Transact(byte[] input);

        protected class Completed : StateBase { }

        #region Support
        protected static byte[] CreateNonce()
        {
            var nonce = new byte[NonceByteLength];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
            return nonce;
        }

        /// <summary>
        /// Whole seconds, as the generalized time carries them.
        /// </summary>
        protected static DateTime GetTimestamp()
        {
            var now = UniqueTimeSource.GetUniqueTime();
            return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        protected void Check(bool condition, string message)
        {
            if (!condition) throw new CryptographicException(message);
        }
        #endregion

        #region BER forms
        /// <summary>
        /// The challenge goes out as bytes (it is only signed).
        /// </summary>
        protected byte[] Encode(Challenge challenge) => BERNode.CreateSequence(
            BERNode.CreateSignedInteger(challenge.Version),
            BERNode.CreateGeneralizedTime(challenge.Timestamp),
            BERNode.CreateOctetString(challenge.Nonce),
            BERNode.CreateOctetString(challenge.Verify)).GetOuterBytes();

        protected void Decode(BERNode node, out Challenge challenge)
        {
            Check(node.Nodes.Count == 4, "E4760-30: challenge was not valid.");
            challenge = new Challenge
            {
                Version = node.Nodes[0].GetInt32(),
                Timestamp = node.Nodes[1].GetGeneralizedTime(),
                Nonce = node.Nodes[2].Value,
                Verify = node.Nodes[3].Value,
            };
        }

        protected BERNode Encode(Response response)
        {
            var node = BERNode.CreateSequence(
                BERNode.CreateSignedInteger(response.Version),
                BERNode.CreateGeneralizedTime(response.Timestamp),
                BERNode.CreateOctetString(response.Verify),
                BERNode.CreateOctetString(response.Secret));
            if (response.AccessTicket != null) node.Nodes.Add(BERNode.CreateContextSpecificValue(0, response.AccessTicket));
            return node;
        }

        protected void Decode(BERNode node, out Response response)
        {
            Check(4 <= node.Nodes.Count, "E4760-31: response was not valid.");
            response = new Response
            {
                Version = node.Nodes[0].GetInt32(),
                Timestamp = node.Nodes[1].GetGeneralizedTime(),
                Verify = node.Nodes[2].Value,
                Secret = node.Nodes[3].Value,
                AccessTicket = node.Nodes.Skip(4).FirstOrDefault()?.Value,
            };
        }

        protected BERNode Encode(Ticket ticket)
        {
            var node = BERNode.CreateSequence(
                BERNode.CreateSignedInteger(ticket.Version),
                BERNode.CreateGeneralizedTime(ticket.Timestamp),
                BERNode.CreateOctetString(ticket.Secret),
                BERNode.CreateSignedInteger(ticket.TokenTTL));
            if (ticket.AccessToken != null) node.Nodes.Add(BERNode.CreateContextSpecificValue(1, ticket.AccessToken));
            if (ticket.AccessTicket != null) node.Nodes.Add(BERNode.CreateContextSpecificValue(0, ticket.AccessTicket));
            return node;
        }

        protected void Decode(BERNode node, out Ticket ticket)
        {
            Check(4 <= node.Nodes.Count, "E4760-32: ticket was not valid.");
            ticket = new Ticket
            {
                Version = node.Nodes[0].GetInt32(),
                Timestamp = node.Nodes[1].GetGeneralizedTime(),
                Secret = node.Nodes[2].Value,
                TokenTTL = node.Nodes[3].GetInt32(),
            };
            foreach (var optional in node.Nodes.Skip(4))
            {
                if (optional.Tag.Equals(BERNode.CreateContextSpecificValue(1, new byte[0]).Tag)) ticket.AccessToken = optional.Value;
                else ticket.AccessTicket = optional.Value;
            }
        }
        #endregion

        #region CMS
        /// <summary>
        /// Signs the content with the signer's certificate (its key included) and, with a
        /// recipient, envelopes the signed data to it.
        /// </summary>
        protected byte[] WrapCms(BERNode content, X509Certificate2 signer, X509Certificate2 recipient = null)
            => WrapCms(content.GetOuterBytes(), signer, recipient);

        protected byte[] WrapCms(byte[] content, X509Certificate2 signer, X509Certificate2 recipient = null)
        {
            var signed = new SignedCms(new ContentInfo(content), false);
            signed.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, signer) { IncludeOption = X509IncludeOption.EndCertOnly });
            var result = signed.Encode();
            if (recipient != null)
            {
                var enveloped = new EnvelopedCms(new ContentInfo(result));
                enveloped.Encrypt(new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, recipient));
                result = enveloped.Encode();
            }
            return result;
        }

        /// <summary>
        /// Opens the envelope with the decryptor's key (when given), checks the signatures, shows
        /// the signers to the callback (which throws to refuse them) and parses the content.
        /// </summary>
        protected BERNode UnWrapCms(byte[] input, Action<SignerInfoCollection> signers, X509Certificate2 decryptor = null)
        {
            if (decryptor != null)
            {
                var enveloped = new EnvelopedCms();
                enveloped.Decode(input);
                enveloped.Decrypt(new X509Certificate2Collection(decryptor));
                input = enveloped.ContentInfo.Content;
            }
            var signed = new SignedCms();
            signed.Decode(input);
            signed.CheckSignature(true);
            signers?.Invoke(signed.SignerInfos);
            return BERNode.Parse(signed.ContentInfo.Content);
        }
        #endregion
    }
}
