namespace Security.X509
{
	using Common;
	using Security.Converters;
	using Security.X500;
	using global::Serialization.BER;
	using System;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// Defines extension methods for extracting and formatting information from X.509 certificate objects.
	/// </summary>
	public static class X509Certificate2Extensions4771
	{
		/// <summary>
		/// Gets the key identifier.
		/// </summary>
		/// <param name="cert">The cert.</param>
		/// <returns></returns>
		public static Byte[] GetKeyIdentifier(this X509Certificate2 cert)
		{
			Byte[] identifier;
			BERNode certnode = BERNode.Parse(cert.RawData);
			// The key info sits at index 6 of TBSCertificate, or at 5 when a version 1 certificate
			// omits the version field. The id is SHA-1 over the whole encoded
			// SubjectPublicKeyInfo, tag and algorithm included.
			BERNode spkinode = certnode.Nodes[0].Nodes[cert.Version == 1 ? 5 : 6];
			identifier = spkinode.GetOuterBytes().ToSHA1();
			return identifier;
		}

		/// <summary>
		/// Gets the contingent name.
		/// </summary>
		/// <param name="cert">The cert.</param>
		/// <returns></returns>
		public static String GetContingentName(this X509Certificate2 cert)
		{
			String name;
			DistinguishedName dn = new DistinguishedName(cert.SubjectName.RawData);
			// The contingent name is the first O attribute of the subject; a missing or empty
			// value throws.
			name = dn.GetFirstOccurenceOf("O");

			if (String.IsNullOrEmpty(name))
			{
				throw new ApplicationException("E4762-05: contingent name not present in certificate.");
			}

			return name;
		}

		/// <summary>
		/// Gets the name of the principal.
		/// </summary>
		/// <param name="cert">The cert.</param>
		/// <returns></returns>
		public static String GetPrincipalName(this X509Certificate2 cert)
		{
			String name;
			DistinguishedName dn = new DistinguishedName(cert.SubjectName.RawData);
			name = DistinguishedNameConverter.ConvertToPrincipalName(dn);
			return name;
		}

		/// <summary>
		/// Gets the name of the qualified user.
		/// </summary>
		/// <param name="cert">The cert.</param>
		/// <returns></returns>
		public static String GetQualifiedUserName(this X509Certificate2 cert)
		{
			// Self-signed is judged by comparing subject and issuer strings. Such names get "/"
			// plus the base32 key id appended, so self-signed certificates that share a subject
			// still get distinct names.
			Boolean selfsigned = cert.Subject == cert.Issuer;
			String name;
			String ubase = GetPrincipalName(cert);

			if (selfsigned)
			{
				name = ubase + '/' + cert.GetKeyIdentifier().ToBase32();
			}
			else
			{
				name = ubase;
			}

			return name;
		}

		/// <summary>
		/// Gets the subject public key.
		/// </summary>
		/// <param name="cert">The cert.</param>
		/// <returns></returns>
		public static Byte[] GetSubjectPublicKey(this X509Certificate2 cert)
		{
			BERNode certnode = BERNode.Parse(cert.RawData);
			BERNode spkinode = certnode.Nodes[0].Nodes[cert.Version == 1 ? 5 : 6];
			// Returns the full encoded SubjectPublicKeyInfo, not only the key bits.
			Byte[] identifier = spkinode.GetOuterBytes();
			return identifier;
		}

		/// <summary>
		/// Gets the subject public key reference.
		/// </summary>
		/// <param name="cert">The cert.</param>
		/// <returns></returns>
		public static Byte[] GetSubjectKeyIdentifier(this X509Certificate2 cert)
		{
			BERNode certnode = BERNode.Parse(cert.RawData);
			BERNode spkinode = certnode.Nodes[0].Nodes[cert.Version == 1 ? 5 : 6];
			// Unlike GetKeyIdentifier, this hashes only the bit string contents, so the two ids
			// differ for the same certificate.
			Byte[] identifier = spkinode.Nodes[1].GetBitString().ToSHA1();
			return identifier;
		}

		/// <summary>
		/// Gets the name of the certificate.
		/// </summary>
		/// <param name="cert">The cert.</param>
		/// <param name="issuer">if set to <c>true</c> issuer name rather than subject name.</param>
		/// <returns></returns>
		public static BERNode GetCertificateName(this X509Certificate2 cert, Boolean issuer)
		{
			BERNode certnode = BERNode.Parse(cert.RawData);
			// The issuer is at TBSCertificate index 3 and the subject at 5, each one lower when a
			// version 1 certificate omits the version field.
			BERNode namenode = certnode.Nodes[0].Nodes[(issuer ? 3 : 5) - (cert.Version == 1 ? 1 : 0)];
			return namenode;
		}
	}
}
