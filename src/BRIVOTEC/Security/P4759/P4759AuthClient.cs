/*
 * Runs the client side of a three-message challenge-response handshake. The first Transact call,
 * with null input, sends a fresh client nonce. The host's CMS-wrapped challenge is then answered
 * with a response carrying a hash over both nonces, a new client secret and any existing ticket,
 * wrapped with the client and host certificates. The final message delivers the access token and
 * an optional ticket, which are registered with the host. State objects enforce this order, and
 * the nonces and secret persist in inherited fields between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Exceptions;
using BRIVOTEC.Security.P4759;
using Serialization.BER;

namespace BRIVOTEC.Security.P4759
{
    public class P4759AuthClient : P4759AuthBase
    {
        protected X509Certificate2 ClientCertificate { get; }
        protected X509Certificate2 HostCertificate { get; private set; }
        protected IContingentAccessTicket ExistingTicket { get; }

        public P4759AuthClient(IAuthenticationProtocolHost host, X509Certificate2 certificate, IContingentAccessTicket existing = null)
            : base(host)
        {
            ClientCertificate = certificate ?? throw new ArgumentNullException();
            ExistingTicket = existing;
        }

        /// <summary>
        /// Dispatch depends on state: null input is accepted only in Initial, and any non-null
        /// input in Initial or Completed falls through to NotImplementedException.
        /// </summary>
        public override byte[] Transact(byte[] input)
        {
            if (input == null)
            {
                if (this.State is Initial)
                {
                    var result = _nonceC = CreateNonce();
                    SetState(new WaitForChallenge());
                    return result;
                }
                else
                    throw new InvalidOperationException("E4763-07: protocol was already started.");
            }
            else if (this.State is WaitForChallenge)
            {
                var result = ReceiveChallenge(input);
                SetState(new WaitForTicket());
                return result;
            }
            else if (this.State is WaitForTicket)
            {
                var result = ReceiveTicket(input);
                SetState(new Completed());
                return result;  // by definition this is null
            }
            else throw new NotImplementedException("E4760-17: CUBE auth data not used in [" + State + "].");
        }
        private byte[] ReceiveChallenge(byte[] input)
        {
            // Each signer's certificate must pass host validation as a consensus member, and a
            // rejected one throws out of the enumeration. If several signers are accepted, the
            // last one becomes HostCertificate.
            var pofb = UnWrapCms(input, 
                x => { foreach (var f in x.Cast<SignerInfo>().SelectMany(s => ValidateHostCertificate(s.Certificate))) { Host.Insert(f); HostCertificate = f; } });
            Check(HostCertificate != null, "E4763-11: host certificate unavailable.");
            Trace(ShowIO, "M4760-20: CUBE authentication P4759 ----> challenge " + HostCertificate.Subject.Quote() + ":", pofb.ToPrettyString());
            this.Decode(pofb, out Challenge challenge);
            // The host nonce is kept so that the response hash can bind both nonces.
            _nonceH = challenge.Nonce;
            var response = CreateResponse();
            pofb = this.Encode(response);
            Trace(ShowIO, "M4760-20: CUBE authentication P4759 <---- response " + ClientCertificate.Subject.Quote() + ":", pofb.ToPrettyString());
            var result = WrapCms(pofb, ClientCertificate, HostCertificate);
            return result;
        }
        private Response CreateResponse()
        {
            // Verify is SHA-256 over the UTF-8 bytes of "client", then the client nonce, then the
            // host nonce. The server hashes "server", the host nonce and the client nonce, so the
            // two sides' digests differ in both label and order.
            var result = new Response()
            {
                Version = 1,
                Timestamp = GetTimestamp(),
                Verify = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("client").Concat(_nonceC).Concat(_nonceH).ToArray()),
                Secret = _secretC = CreateNonce()
            };
            // An existing ticket lets the server decode and accept it instead of issuing a new
            // one.
            if (ExistingTicket != null) result.AccessTicket = AccessTicketManager.EncodeTicket(ExistingTicket);
            return result;
        }

        private byte[] ReceiveTicket(byte[] input)
        {
            // The client certificate is passed to unwrap; this is the counterpart of the server
            // wrapping the ticket with the host and client certificates.
            var pofb = UnWrapCms(input, null, ClientCertificate);
            Trace(ShowIO, "M4760-20: CUBE authentication P4759 ----> ticket:", pofb.ToPrettyString());
            this.Decode(pofb, out Ticket ticket);
            // The ticket field is optional: the server leaves it empty when it accepts the ticket
            // the client already held, and then the token is registered with a null ticket.
            var accessticket = ticket.AccessTicket is null ? null
                : AccessTicketManager.DecodeTicket(ticket.AccessTicket, x => Host.Lookup(x));
            if (accessticket != null) Check(accessticket.IsValid, "E4763-10: ticket invalid.");
            // CreationTime is left at its default value here.
            Host.Register(accessticket, new AccessTokenInfo() { AccessToken = ticket.AccessToken, TTL = ticket.TokenTTL });
            return null;
        }

        /// <summary>
        /// Because this is an iterator, the validation and its exception run only when the caller
        /// enumerates, inside the unwrap callback's loop.
        /// </summary>
        private IEnumerable<X509Certificate2> ValidateHostCertificate(X509Certificate2 cert)
        {
            if (Host.Validate(cert, // accept CUBE Network member certificates
                "consensus-member")) yield return cert;
            else throw new ApplicationException("E4763-05: host certificate was not accepted.");
        }

        private class WaitForChallenge : StateBase { }
        private class WaitForTicket : StateBase { }
    }
}
