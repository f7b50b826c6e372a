/*
 * Encodes, decodes, signs and verifies access tickets as BER sequences of seven elements: version
 * 1, contingent name, user name, user public key, creation time, a set of group names and a set of
 * signatures. Each signature covers the first six elements followed by its own key identifier,
 * type and time. GetTicketTbs, SignTicket and ValidateSignature must therefore build these nodes
 * in the same order. RSA keys use SHA-256 with PKCS#1 padding and EC keys use ECDSA over SHA-256;
 * other key algorithms raise NotSupportedException.
 */
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.Exceptions;
using Serialization.BER;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Common;

using X509Cert2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using BRIVOTEC.Security.Converters;
using Security.X509;

namespace BRIVOTEC.Security
{
    public class AccessTicketManager
    {
        /// <summary>
        /// Public-key algorithm OIDs for rsaEncryption and id-ecPublicKey. They are compared
        /// against a certificate's key algorithm to choose the signing and verifying primitive.
        /// </summary>
        public static readonly ObjectIdentifier RSA = ObjectIdentifier.Parse("1 2 840 113549 1 1 1");
        public static readonly ObjectIdentifier EC = ObjectIdentifier.Parse("1.2.840.10045.2.1");

        public static byte[] EncodeTicket(IContingentAccessTicket ticket)
        {
            var abn = BERNode.CreateSequence();
            abn.Nodes.AddRange(GetTicketTbs(ticket));
            abn.Nodes.Add(BERNode.CreateSetOf(ticket.Signatures.Select(EncodeSignature).ToArray()));

            return abn.GetOuterBytes();
        }

        /// <summary>
        /// Reads fields by position, skipping element 0 (the version), and sets TicketKey to the
        /// SHA-256 of the exact input bytes. A given client certificate is attached as is. Only
        /// when it is null and a lookup exists does ValidateSignatures run with the lookup, after
        /// which the certificate is found by the user key's identifier.
        /// </summary>
        public static IContingentAccessTicket DecodeTicket(byte[] content, Func<String, X509Cert2> certlookup = null, X509Cert2 clientcert = null)
        {
            var inn = BERNode.Parse(content);
            var icn = new ContingentAccessTicket();

            icn.ContingentName = inn.Nodes[0x1].GetUTF8String();
            icn.UserName = inn.Nodes[0x2].GetUTF8String();
            icn.UserKey = new RawPublicKeyInfo(inn.Nodes[0x3].GetOuterBytes());
            icn.CreatedTime = inn.Nodes[0x4].GetGeneralizedTime();
            icn.GroupNames = DecodeSefOf<String>(inn.Nodes[0x5], n => n.GetUTF8String());
            icn.Signatures = DecodeSefOf<AccessTicketSignature>(inn.Nodes[0x6], DecodeSignature);
            icn.TicketKey = content.ToSHA256();

            if (clientcert != null)
            {
                icn.ClientCertificate = clientcert;
            }
            else if (certlookup != null)
            {
                icn.ValidateSignatures(certlookup);
                icn.ClientCertificate = certlookup(icn.UserKey.KeyIdentifier);
            }

            return icn;
        }

        /// <summary>
        /// Signs the bytes with the certificate's private key. Key algorithms other than the two
        /// recognized OIDs throw NotSupportedException.
        /// </summary>
        public static byte[] ComputeSignature(Byte[] tbs, X509Cert2 cert)
        {
            Byte[] signature;
            var oid = ObjectIdentifier.Parse(cert.GetKeyAlgorithm());

            if (oid == RSA)
            {
                using (var rsa = cert.GetRSAPrivateKey())
                {
                    signature = rsa.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            else if (oid == EC)
            {
                using (var ecd = cert.GetECDsaPrivateKey())
                {
                    signature = ecd.SignData(tbs, HashAlgorithmName.SHA256);
                }
            }
            else
            {
                throw new NotSupportedException("E4761-11: asymmetric key algorithm " + oid + " was not supported.");
            }

            return signature;
        }

        /// <summary>
        /// Fills the key identifier, type 1 and timestamp before signing, because GetSignatureTbs
        /// includes them in the signed data.
        /// </summary>
        public static AccessTicketSignature SignTicket(IEnumerable<BERNode> tbsticket, X509Cert2 cert, DateTime ts)
        {
            var s = new AccessTicketSignature();

            s.KeyIdentifier = cert.GetKeyIdentifier();
            s.SignatureType = 1;
            s.SignatureTime = ts;

            // Take(6) drops any signature set already in the list. The signed bytes are the
            // sequence's content (Value), not its outer encoding, which matches what
            // ValidateSignature rebuilds.
            var t = BERNode.CreateSequence(tbsticket.Take(6).Concat(GetSignatureTbs(s)).ToArray());

            s.VerifyData = ComputeSignature(t.Value, cert);

            return s;
        }

        /// <summary>
        /// Rebuilds the signed sequence from all given nodes plus the signature's own fields, so
        /// callers must pass exactly the six ticket fields. The signer certificate is looked up by
        /// the Base32 form of the key identifier, and a missing certificate throws
        /// AccessTicketException rather than returning false.
        /// </summary>
        public static Boolean ValidateSignature(IEnumerable<BERNode> tbsticket, AccessTicketSignature s, Func<String, X509Cert2> certlookup)
        {
            if (certlookup == null) throw new ArgumentException("E4761-16: certificate lookup unavailable.");

            var abn = BERNode.CreateSequence();
            abn.Nodes.AddRange(tbsticket);
            abn.Nodes.AddRange(GetSignatureTbs(s));

            Boolean ok;
            var tbs = abn.Value;
            var ktx = s.KeyIdentifier.ToBase32();
            var cert = certlookup(ktx);

            if (cert != null)
            {
                var oid = ObjectIdentifier.Parse(cert.GetKeyAlgorithm());

                if (oid == RSA)
                {
                    using (var rsa = cert.GetRSAPublicKey())
                    {
                        ok = rsa.VerifyData(tbs, s.VerifyData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    }
                }
                else if (oid == EC)
                {
                    using (var ecd = cert.GetECDsaPublicKey())
                    {
                        ok = ecd.VerifyData(tbs, s.VerifyData, HashAlgorithmName.SHA256);
                    }
                }
                else
                {
                    throw new NotSupportedException("E4761-14: asymmetric key algorithm " + oid + " was not supported.");
                }
            }
            else
            {
                throw new AccessTicketException("E4761-13: CUBE access-ticket signer " + ktx + " unavailable.");
            }

            return ok;
        }

        /// <summary>
        /// Produces the same six nodes, in the same order, that AccessTicketFactory writes before
        /// signing.
        /// </summary>
        public static IEnumerable<BERNode> GetTicketTbs(IContingentAccessTicket ticket) // tbs: to-be-signed
        {
            var abn = new List<BERNode>();
            abn.Add(BERNode.CreateSignedInteger(0x1));
            abn.Add(BERNode.CreateUTF8String(ticket.ContingentName));
            abn.Add(BERNode.CreateUTF8String(ticket.UserName));
            abn.Add(BERNode.Parse(ticket.UserKey.Encoded));
            abn.Add(BERNode.CreateGeneralizedTime(ticket.CreatedTime));
            abn.Add(BERNode.CreateSetOf(ticket.GroupNames.Select(g => BERNode.CreateUTF8String(g)).ToArray()));
            return abn;
        }

        /// <summary>
        /// Yields the three signature fields covered by the signature itself. VerifyData is
        /// excluded because it is the signing result.
        /// </summary>
        public static IEnumerable<BERNode> GetSignatureTbs(AccessTicketSignature signature)
        {
            yield return BERNode.CreateOctetString(signature.KeyIdentifier);
            yield return BERNode.CreateSignedInteger(signature.SignatureType);
            yield return BERNode.CreateGeneralizedTime(signature.SignatureTime);
        }

        /// <summary>
        /// Appends VerifyData as a fourth element, the layout that DecodeSignature reads back by
        /// index.
        /// </summary>
        public static BERNode EncodeSignature(AccessTicketSignature signature)
        {
            var abn = BERNode.CreateSequence(GetSignatureTbs(signature).ToArray());
            abn.Nodes.Add(BERNode.CreateOctetString(signature.VerifyData));
            return abn;
        }

        private static AccessTicketSignature DecodeSignature(BERNode node)
        {
            var nsn = node.Nodes;

            var si = new AccessTicketSignature();
            si.KeyIdentifier = nsn[0].Value;
            si.SignatureType = nsn[1].GetInt32();
            si.SignatureTime = nsn[2].GetGeneralizedTime();
            si.VerifyData = nsn[3].Value;
            return si;
        }

        /// <summary>
        /// Converts every child of a SET node in order, giving an empty array for an empty set.
        /// </summary>
        private static E[] DecodeSefOf<E>(BERNode cont, Func<BERNode, E> conv)
        {
            return cont.Nodes.Select(conv).ToArray();
        }
    }
}
