// Stands in for the outside e-ID service's certificate authority ("ca" in the handshake's service list), which can't
// be had here. It answers what DORLERIA.Security.P4671AuthorityClient and DigidClientManager ask: its root
// certificate, a PKCS #10 request signed into a certificate for CN=<user> (returned with the root as PKCS #7), and a
// repository's voucher code as EnvelopedCms to the user's certificate. Certificates are built with the project's own
// X.509 classes (ToBeSigned, PublicKeyInfo, DistinguishedName). It also issues a credential the stand-in's
// credential store holds, as an earlier digid-setup would have put there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using PublicKeyInfo = Security.X509.PublicKeyInfo;
using System.Text;
using Common;
using Security.Interfaces.Certificates;
using Security.Methods.Signature;
using Security.P4661;
using Security.X500;
using Security.X509;
using Security.X509.Extensions;
using Serialization.BER;

namespace Stubs.DigidService
{
	/// <summary>
	/// The stand-in's authority: one root key for the process's life, the certificates it issued and the voucher codes
	/// it gave.
	/// </summary>
	public class DigidAuthority
	{
		private const string ExtensionRequestOID = "1.2.840.113549.1.9.14";

		private readonly RSA _rootkey = new RSACryptoServiceProvider(3072);
		private readonly DistinguishedName _rootname = DistinguishedName.Parse("CN=DIGID stand-in authority");
		private readonly Dictionary<string, X509Certificate2> _issued = new Dictionary<string, X509Certificate2>();
		private readonly Dictionary<string, string> _vouchers = new Dictionary<string, string>();

		/// <summary>
		/// The root certificate, DER.
		/// </summary>
		public byte[] RootCertificate { get; }

		public DigidAuthority()
		{
			RootCertificate = Sign(_rootname, PublicKeyInfo.CreateFromAlgorithm(_rootkey), new BasicConstraintsExtension { IsCA = true, PathLength = 0 });
		}

		/// <summary>
		/// Signs a PKCS #10 request of the user <paramref name="name"/> (its subject must be CN=name, its signature made
		/// with the key it names); the requested extensions go into the certificate. Answers PKCS #7 certificates:
		/// the user's, then the root.
		/// </summary>
		public byte[] SignRequest(byte[] request, string name)
		{
			var node = BERNode.Parse(request);
			var info = node.Nodes[0];
			var keyinfo = PublicKeyInfo.Load(info.Nodes[2]);
			var subject = new DistinguishedName(info.Nodes[1]);

			if (!(keyinfo.Key is RSA key) || !key.VerifyData(info.GetOuterBytes(), node.Nodes[2].GetBitString(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
			{
				throw new UnauthorizedAccessException("E4671-31: certificate request signature invalid.");
			}

			if (subject.GetFirstOccurenceOf("CN") != name)
			{
				throw new UnauthorizedAccessException("E4671-32: certificate request subject " + subject.ToString().Quote() + " is not CN=" + name + ".");
			}

			var extensions = new List<ICertificateExtension> { new BasicConstraintsExtension { IsCA = false } };
			var attributes = info.Nodes.Skip(3).SelectMany(a => a.Nodes);

			foreach (var attribute in attributes.Where(a => a.Nodes[0].GetObjectIdentifier().ToString() == ExtensionRequestOID))
			{
				foreach (var extension in attribute.Nodes[1].Nodes[0].Nodes)
				{
					var critical = extension.Nodes.Count > 2 && extension.Nodes[1].GetBooleanValue();
					extensions.Add(ExtensionFactory.Load(extension.Nodes[0].GetObjectIdentifier(), critical, extension.Nodes.Last().Value));
				}
			}

			var certificate = new X509Certificate2(Sign(subject, keyinfo, extensions.ToArray()));

			lock (_issued)
			{
				_issued[certificate.GetCertHashString()] = certificate;
			}

			return EncodeCertificates(certificate.RawData, RootCertificate);
		}

		/// <summary>
		/// Issues a credential for the user <paramref name="name"/>: a new RSA-3072 key certified for CN=name (naming
		/// the service "syrotix" and, when given, the home repository, in the P4661 extension), as PKCS #12 under the password.
		/// </summary>
		public byte[] IssueCredential(string name, string password, string repository)
		{
			// Mono drops a key whose CRT values begin with a zero byte when it joins it to a certificate (about one
			// key in fifty): such a key is replaced by a new one.
			for (;;)
			using (var rsa = new RSACryptoServiceProvider(3072))
			{
				var extensions = new List<ICertificateExtension>
				{
					new BasicConstraintsExtension { IsCA = false },
					new P4661CertificateExtension(new[] { "syrotix" }, string.IsNullOrWhiteSpace(repository) ? null : new[] { repository }),
				};

				var subject = new DistinguishedName(new X500DistinguishedName("CN=" + name, X500DistinguishedNameFlags.UseUTF8Encoding).RawData);
				var certificate = new X509Certificate2(Sign(subject, PublicKeyInfo.CreateFromAlgorithm(rsa), extensions.ToArray()));
				var credential = certificate.CopyWithPrivateKey(rsa);
				if (!credential.HasPrivateKey)
				{
					continue;
				}

				lock (_issued)
				{
					_issued[certificate.GetCertHashString()] = certificate;
				}

				// The certificate alone: Mono exports a collection of several as the last one, without its key.
				return credential.Export(X509ContentType.Pkcs12, password);
			}
		}

		/// <summary>
		/// The voucher code of a repository for the user, as EnvelopedCms to the certificate this authority issued
		/// with the given hash; refused when the certificate is unknown, names another user, or no repository is given.
		/// </summary>
		public byte[] GetVoucher(string domain, string certhash, string repository)
		{
			X509Certificate2 certificate;

			lock (_issued)
			{
				_issued.TryGetValue(certhash ?? string.Empty, out certificate);
			}

			if (certificate == null)
			{
				throw new UnauthorizedAccessException("E4997-21: certificate " + certhash.Quote() + " was not issued by this authority.");
			}

			if (certificate.GetNameInfo(X509NameType.SimpleName, false) != domain)
			{
				throw new UnauthorizedAccessException("E4997-22: certificate " + certhash.Quote() + " does not name " + domain.Quote() + ".");
			}

			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new UnauthorizedAccessException("E4997-23: repository required.");
			}

			string code;

			lock (_vouchers)
			{
				if (!_vouchers.TryGetValue(domain + "\n" + repository, out code))
				{
					var random = new byte[10];
					using (var rng = RandomNumberGenerator.Create())
					{
						rng.GetBytes(random);
					}
					_vouchers[domain + "\n" + repository] = code = random.ToBase32();
				}
			}

			var cms = new EnvelopedCms(new ContentInfo(Encoding.UTF8.GetBytes(code)));
			cms.Encrypt(new CmsRecipient(new X509Certificate2(certificate.RawData)));

			return cms.Encode();
		}

		private byte[] Sign(DistinguishedName subject, PublicKeyInfo keyinfo, params ICertificateExtension[] extensions)
		{
			var serial = new byte[16];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(serial);
			}

			var tbs = new ToBeSigned
			{
				SerialNumber = serial,
				SignatureAlgorithm = new RSASHA256SignatureMethod(),
				Issuer = _rootname,
				Subject = subject,
				NotBefore = DateTime.UtcNow.Date.AddDays(-1),
				NotAfter = DateTime.UtcNow.Date.AddYears(2),
				KeyInfo = keyinfo,
			};

			foreach (var extension in extensions)
			{
				tbs.Extensions.Add(extension);
			}

			return tbs.Sign(_rootkey).GetOuterBytes();
		}

		/// <summary>
		/// A PKCS #7 SignedData carrying certificates only (RFC 2315, the form a certificate collection imports).
		/// </summary>
		private static byte[] EncodeCertificates(params byte[][] certificates)
		{
			var signeddata = BERNode.CreateSequence(
				BERNode.CreateSignedInteger(1),
				BERNode.CreateSetOf(),
				BERNode.CreateSequence(BERNode.CreateObjectIdentifier("1.2.840.113549.1.7.1")),
				BERNode.CreateContextSpecific(0, certificates.Select(BERNode.Parse).ToArray()),
				BERNode.CreateSetOf());

			return BERNode.CreateSequence(
				BERNode.CreateObjectIdentifier("1.2.840.113549.1.7.2"),
				BERNode.CreateContextSpecific(0, signeddata)).GetOuterBytes();
		}
	}
}
