/*
 * Builds a newly signed access ticket: the host certificate gives the contingent name and signing
 * key, and the client certificate gives the user name and public key. The encoded bytes are
 * decoded back through AccessTicketManager, so the result matches a ticket read from bytes,
 * including its SHA-256 ticket key.
 */
using System.Linq;
using BRIVOTEC.Security.Data;
using Serialization.BER;
using Common;

using X509Cert2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using Security.X509;

namespace BRIVOTEC.Security
{
    public static class AccessTicketFactory
    {
        public static IContingentAccessTicket CreateTicket(AccessTicketParameters p)
        {
            var clientcert = p.ClientCertificate;
            var hostcert = p.HostCertificate;
            var cn = hostcert.GetContingentName();
            var un = clientcert.GetQualifiedUserName();

            var abn = BERNode.CreateSequence();
            abn.Nodes.Add(BERNode.CreateSignedInteger(0x1));
            abn.Nodes.Add(BERNode.CreateUTF8String(cn));
            abn.Nodes.Add(BERNode.CreateUTF8String(un));
            abn.Nodes.Add(EncodePublicKey(p.ClientCertificate));
            abn.Nodes.Add(BERNode.CreateGeneralizedTime(p.Timestamp));
            // A null group list becomes an empty set, so six fields are always present before
            // signing.
            abn.Nodes.Add(BERNode.CreateSetOf(p.GroupNames?.Select(g => BERNode.CreateUTF8String(g)).ToArray() ?? new BERNode[] { }));

            var tsig = AccessTicketManager.SignTicket(abn.Nodes, hostcert, p.Timestamp);
            abn.Nodes.Add(BERNode.CreateSetOf(AccessTicketManager.EncodeSignature(tsig)));

            var abinfo = abn.GetOuterBytes();
            var result = AccessTicketManager.DecodeTicket(abinfo, null, clientcert);

            return result;
        }

        private static BERNode EncodePublicKey(X509Cert2 cert)
        {
            // Child 6 of tbsCertificate is subjectPublicKeyInfo when the explicit version field is
            // present, as it is in v3 certificates.
            return BERNode.Parse(cert.RawData).Nodes[0].Nodes[6];
        }
    }
}
