/*
 * Converts X.509 certificates from a security context into CertificateStatus records.
 * GetCertificateStatus(X509Certificate2) fills hash, algorithm, key size, names and repository
 * URIs, then compares its own SHA-1 key identifier with the one X50XCertificate derives and throws
 * on mismatch. GetCertificateList runs each certificate in the context's collection through
 * GetCertificateStatusForChain, which adds a chain-position flag.
 */
using DORLERIA.Security;
using Applications.Chat.Data;
using Applications.Chat.Data.URIs;
using Common;
using Newtonsoft.Json.Bson;
using Security.Context;
using Security.X509;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Applications.Chat.Converters
{
	public static class ChatCertificateConverter
	{
		public static CertificateStatus GetCertificateStatus(this ISecurityContext security)
		{
			X509Certificate2 c = security.GetX509Certificate2(false);

			if (c != null)
			{
				return c.GetCertificateStatus();
			}

			// Reached when the context yields no X509Certificate2.
			throw new NotSupportedException("E4587-22: credential [" + security + "] was not supported.");
		}

		public static CertificateList GetCertificateList(this ISecurityContext security)
		{
			// Created on the first certificate, so an empty collection returns null, not an empty
			// list.
			CertificateList list = null;
			X509Certificate2Collection certs = security.GetX509CertificateCollection();
			int count = certs.Count;

			for (int i = 0; i < count; i++)
			{
				list = list??new CertificateList();
				list.WithCertificate(GetCertificateStatusForChain(certs[i], i, count));
			}

			return list;
		}

		public static CertificateStatus GetCertificateStatusForChain(X509Certificate2 c, int index, int count)
		{
			CertificateStatus s = c.GetCertificateStatus();

			// Only TrustedName entries get a position: with count 3, index 0 becomes EndUser, 1
			// DomainAuthority and 2 ApplicationRoot; with count 1, index 0 is EndUser because that
			// test runs first.
			if ((s.Disposition & CertificateDisposition.TrustedName) != 0)
			{
				if (index == 0)
				{
					s.Disposition |= CertificateDisposition.EndUser;
				}
				else if (index + 1 == count)
				{
					s.Disposition |= CertificateDisposition.ApplicationRoot;
				}
				else
				{
					s.Disposition |= CertificateDisposition.DomainAuthority;
				}
			}

			return s;
		}

		public static CertificateStatus GetCertificateStatus(this X509Certificate2 c)
		{
			CertificateStatus s = new CertificateStatus();

			s.CertificateHash = c.GetCertHashString();
			s.SignatureAlgorithm = c.SignatureAlgorithm.FriendlyName;
			s.KeyIdentifier = c.GetKeyIdentifier().ToBase32();
			s.KeySize = c.PublicKey.Key.KeySize;
			s.UserName = c.GetQualifiedUserName();

			s.SubjectName = c.Subject;
			s.IssuerName = c.Issuer;
			s.Disposition = c.Subject == c.Issuer ? CertificateDisposition.SelfSigned : CertificateDisposition.Chained;
			s.RepositoryURIs = c.GetRepositoryURICollection();

			// Validate the key identifier
			if (s.KeyIdentifier != X50XCertificate.Create(c).KeyID)
			{
				throw new ApplicationException("E4832-06: key-identifier mismatch.");
			}

			s.SimpleName = c.GetNameInfo(X509NameType.SimpleName, false);
			return s;
		}

		public static byte[] GetKeyIdentifier(this X509Certificate2 cert)
		{
			// Takes the seventh field of the TBS sequence, which for a certificate with an
			// explicit version is subjectPublicKeyInfo, and hashes its whole encoding.
			BERNode k = BERNode.Parse(cert.RawData).Nodes[0].Nodes[6];

			return k.GetOuterBytes().ToSHA1();
		}

		public static UriCollection GetRepositoryURICollection(this X509Certificate2 c)
		{
			return new UriCollection() { Items = new List<UriItem>(
				c.GetRepositoryURIs().Select(
					e => new RepositoryUri() { URI = e }
					).Cast<UriItem>())
			};
		}
	}
}
