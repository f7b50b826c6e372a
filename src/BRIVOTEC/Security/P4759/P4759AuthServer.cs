/*
 * Runs the host side of the handshake. The first input is taken as the client nonce and answered
 * with a challenge carrying a new host nonce and a hash over both nonces, wrapped with the host
 * certificate. The second input is the client's response, whose first signer must validate as a
 * contingent client. The server then either accepts the client's existing ticket or issues a new
 * one, checks the ticket's signatures, and registers it for an access token. Finally it returns
 * the token and a fresh secret, wrapped for the client.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.P4759;
using Serialization.BER;

namespace BRIVOTEC.Security.P4759
{
    public class P4759AuthServer : P4759AuthBase
    {
        public X509Certificate2 HostCertificate { get; }
        private IContingentAccessTicket ExistingTicket { get; set; }

        public P4759AuthServer(IAuthenticationProtocolHost host, X509Certificate2 authenticator) : base(host)
            => HostCertificate = authenticator;

        public override byte[] Transact(byte[] input)
        {
            // Only two inputs are accepted, and anything arriving after Completed throws
            // NotSupportedException.
            if (this.State is Initial)
            {
                var result = ValidateCommitment(input);
                SetState(new WaitForResponse());
                return result;
            }
            else if (this.State is WaitForResponse)
            {
                var result = ValidateResponse(input);
                SetState(new Completed());
                return result;
            }
            else throw new NotSupportedException("E4761-03: unexpected authentication input in state [" + State + "].");
        }
        private byte[] ValidateCommitment(byte[] input)
        {
            // The commitment bytes are stored as-is as the client nonce.
            _nonceC = input;
            var result = CreateChallenge();
            return result;
        }
        private byte[] CreateChallenge()
        {
            // Verify is SHA-256 over "server", the host nonce and the client nonce, in that order.
            var challenge = new Challenge()
            {
                Version = 1,
                Timestamp = GetTimestamp(),
                Nonce = _nonceH = CreateNonce(),
                Verify = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("server").Concat(_nonceH).Concat(_nonceC).ToArray())
            };
            byte[] pofb = this.Encode(challenge);
            // The challenge is wrapped with the host certificate alone, because the client
            // certificate is not known until the response arrives.
            var result = WrapCms(pofb, HostCertificate);
            return result;
        }

        private byte[] ValidateResponse(byte[] input)
        {
            IContingentAccessTicket accessticket = null;
            X509Certificate2 client = null;
            // Only the first signer's certificate is checked; if it fails contingent-client
            // validation, client stays null and the next check throws.
            var pofb = UnWrapCms(input, s => { if (Host.Validate(s[0].Certificate, "contingent-client")) client = s[0].Certificate; }, HostCertificate);
            Check(client != null, "E4760-24: client certificate unavailable.");
            this.Decode(pofb, out Response response);
            Trace(ShowIO,"W4760-22: CUBE authentication P4759 ----> response:", response.ToDebugString(), pofb.ToPrettyString());
            var ticket = new Ticket()
            {
                Version = 1,
                Timestamp = GetTimestamp(),
                Secret = _secretH = CreateNonce()
            };
            // A presented ticket is decoded against the client certificate and is not sent back.
            // Otherwise a new ticket is created and encoded into the reply.
            if (response.AccessTicket is byte[] existing) accessticket = ValidateExistingTicket(existing, client);
            else ticket.AccessTicket = AccessTicketManager.EncodeTicket(accessticket = CreateNewTicket(client));
            // Signatures are checked on both paths, with public keys resolved through the host.
            if (!accessticket.ValidateSignatures(k => Host.Lookup(k)))
                throw new ApplicationException("E4764-08: access-ticket signature invalid.");
            // The host issues the token and TTL that are copied into the reply.
            var tokeninfo = Host.Register(accessticket, null, 1);
            ticket.AccessToken = tokeninfo.AccessToken;
            ticket.TokenTTL = tokeninfo.TTL;
            Trace(ShowIO, "W4760-22: CUBE authentication P4759 <---- ticket:", accessticket.ToDebugString());
            // The reply is wrapped with the host and client certificates, which the client's
            // unwrap expects.
            var result = WrapCms(this.Encode(ticket), HostCertificate, client);
            return result;
        }
        private IContingentAccessTicket ValidateExistingTicket(byte[] existing, X509Certificate2 clientcert)
        {
            try { return AccessTicketManager.DecodeTicket(existing, x => Host.Lookup(x), clientcert); }
            catch (Exception ex)
            {
                // The failure is logged together with the raw ticket bytes, then rethrown
                // unchanged so that the handshake aborts.
                Warning(true, "W4765-17: existing ticket validation failed: " + ex.Message, existing.ToPrettyString(), ex);
                throw;
            }
        }
        private IContingentAccessTicket CreateNewTicket(X509Certificate2 client)
        {
            // GroupNames is not set, so the new ticket is built from the timestamp and the two
            // certificates.
            var authorized = AccessTicketFactory.CreateTicket(new AccessTicketParameters()
            {
                Timestamp = UniqueTimeSource.GetUniqueTime(),
                HostCertificate = HostCertificate,
                ClientCertificate = client
            });
            // Each newly created ticket is reported to the security monitor before it is returned.
            CUBESecurityMonitor.Report(SecurityEventCode.AccessTicketCreate, authorized);
            return authorized;
        }

        private class WaitForResponse : StateBase { }
    }
}
