/*
 * Signs and verifies attachment data with the key pair of one X509 certificate supplied at
 * construction. Both operations parse the certificate's key algorithm OID and branch on it. RSA
 * uses SHA-256 with PKCS#1 v1.5 padding, EC uses ECDSA over SHA-256, and any other algorithm
 * raises NotSupportedException. Signing needs the private key, which RSA obtains through an
 * overridable hook. Verifying uses only the public key.
 */
using System;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using Serialization.BER;

using Security;
using Security.X500;

using Common;

#pragma warning disable CA2208

namespace DRATAVEL.Security
{
	/// <summary>
	/// Basic implementation of the IAttachmentSigner contract relying on a host-supplied
	/// X509 certificate for key material.
	/// </summary>
	/// 
	public class X509AttachmentSigner : IAttachmentSigner
	{
		public X509Certificate2 Certificate { get; }
		public X509AttachmentSigner (X509Certificate2 c) => Certificate = c;

		/// <summary>
		/// Default extraction of the certificate's RSA private key; may be overridden
		/// where the key has to be obtained differently.
		/// </summary>
		///
		/// <returns>RSA service handle.</returns>
		///
		protected virtual RSA GetRSAPrivateKeyOverride()
		{
			// GetRSAPrivateKey yields null when the certificate carries no usable RSA private key.
			// That case becomes an exception, so Sign never proceeds without a key.
			RSA rsa = Certificate.GetRSAPrivateKey();

			if (null == rsa)
			{
				throw new ApplicationException("E5110-05: certificate " +
					Certificate.Subject.Quote() + " private key unavailable.");
			}

			return (rsa);
		}

		public byte [] Sign (string keyid, byte [] tobesigned)
		{
			byte [] rc;

			var oid = ObjectIdentifier.Parse (Certificate.GetKeyAlgorithm());

			if (oid == ObjectIdentifiers.RSA)
			{
				// The returned key is disposed after this one call, so an override must hand back
				// an instance the caller may dispose.
				using (var rsap = GetRSAPrivateKeyOverride())
				{
					rc = rsap.SignData (tobesigned, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			}
			else if (oid == ObjectIdentifiers.EC)
			{
				using (var ec = Certificate.GetECDsaPrivateKey())
				{
					rc = ec.SignData (tobesigned, HashAlgorithmName.SHA256);
				}
			}
			else
			{
				throw new NotSupportedException ("E4931-06: certificate algorithm " + oid + " was not supported for attachment signing.");
			}

			return rc;
		}

		public bool Verify (string keyid, byte [] tobesigned, byte [] verifydata)
		{
			bool rc;

			var oid = ObjectIdentifier.Parse (Certificate.GetKeyAlgorithm());

			if (oid == ObjectIdentifiers.RSA)
			{
				using (var rsap = Certificate.GetRSAPublicKey())
				{
					// A mismatched signature returns false rather than throwing. The hash and
					// padding must equal those used in Sign, or every check fails.
					rc = rsap.VerifyData (tobesigned, verifydata, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			}
			else if (oid == ObjectIdentifiers.EC)
			{
				using (var ec = Certificate.GetECDsaPublicKey())
				{
					rc = ec.VerifyData (tobesigned, verifydata, HashAlgorithmName.SHA256);
				}
			}
			else
			{
				throw new NotSupportedException ("E4931-07: certificate algorithm " + oid + " was not supported for attachment signing.");
			}

			return rc;
		}
	}
}
