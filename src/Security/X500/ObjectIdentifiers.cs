/*
 * Holds commonly used object identifiers as static fields, each parsed once when the class is
 * first used: X.500 name attributes, certificate extensions, extended key usages, and signature,
 * key and cipher algorithms.
 */
using Common;
using Serialization.BER;
namespace Security.X500
{
	/// <summary>
	/// Known object identifiers
	/// </summary>
	public static class ObjectIdentifiers
	{
		/// <summary>
		/// X.520 attribute types under the 2.5.4 arc, used in distinguished names.
		/// </summary>
		public static readonly ObjectIdentifier CommonNameAttribute = ObjectIdentifier.Parse("2.5.4.3");
		public static readonly ObjectIdentifier CountryAttribute = ObjectIdentifier.Parse("2.5.4.6");
		public static readonly ObjectIdentifier OrganizationAttribute = ObjectIdentifier.Parse("2.5.4.10");
		public static readonly ObjectIdentifier OrganizationUnitAttribute = ObjectIdentifier.Parse("2.5.4.11");

		/// <summary>
		/// PKCS #9 emailAddress attribute, which lies outside the 2.5.4 arc.
		/// </summary>
		public static readonly ObjectIdentifier EmailAttribute = ObjectIdentifier.Parse("1.2.840.113549.1.9.1");

		/// <summary>
		/// Certificate extension identifiers under the id-ce arc 2.5.29.
		/// </summary>
		public static readonly ObjectIdentifier SubjectKeyIdentifierExtension = ObjectIdentifier.Parse("2.5.29.14");
		public static readonly ObjectIdentifier SubjectAlternativeNameExtension = ObjectIdentifier.Parse("2.5.29.17");
		public static readonly ObjectIdentifier KeyUsageExtension = ObjectIdentifier.Parse("2.5.29.15");
		public static readonly ObjectIdentifier BasicConstraintsExtension = ObjectIdentifier.Parse("2.5.29.19");
		public static readonly ObjectIdentifier CRLDistributionPointsExtension = ObjectIdentifier.Parse("2.5.29.31");
		public static readonly ObjectIdentifier AuthorityKeyIdentifierExtension = ObjectIdentifier.Parse("2.5.29.35");
		public static readonly ObjectIdentifier ExtendedKeyUsageExtension = ObjectIdentifier.Parse("2.5.29.37");

		/// <summary>
		/// The id-kp arc; the two key usage entries below are its children 1 and 2.
		/// </summary>
		public static readonly ObjectIdentifier IdKpExtendedKeyUsageArc = ObjectIdentifier.Parse("1.3.6.1.5.5.7.3");
		public static readonly ObjectIdentifier EkuServerAuthentication = ObjectIdentifier.Parse("1.3.6.1.5.5.7.3.1");
		public static readonly ObjectIdentifier EkuClientAuthentication = ObjectIdentifier.Parse("1.3.6.1.5.5.7.3.2");

		/// <summary>
		/// RSA and SHA1RSA are written with spaces between arcs; the other entries use dots.
		/// </summary>
		public static readonly ObjectIdentifier RSA = ObjectIdentifier.Parse("1 2 840 113549 1 1 1");
		public static readonly ObjectIdentifier SHA1RSA = ObjectIdentifier.Parse("1 2 840 113549 1 1 5");
		public static readonly ObjectIdentifier SHA256RSA = ObjectIdentifier.Parse("1.2.840.113549.1.1.11");
		public static readonly ObjectIdentifier SHA256ECDSA = ObjectIdentifier.Parse("1.2.840.10045.4.3.2");

		/// <summary>
		/// Same value that Rfc5480Encoding.EncodePublicKey parses as its algorithm identifier.
		/// </summary>
		public static readonly ObjectIdentifier EC = ObjectIdentifier.Parse("1.2.840.10045.2.1");
		/// <summary>
		/// prime256v1 is the ANSI name of the curve also known as secp256r1.
		/// </summary>
		public static readonly ObjectIdentifier ECPrime256v1 = ObjectIdentifier.Parse("1.2.840.10045.3.1.7");
		public static readonly ObjectIdentifier secp224r1 = ObjectIdentifier.Parse("1.3.132.0.33");

		/// <summary>
		/// The NIST AES arc; individual AES algorithm identifiers sit beneath it rather than equal
		/// it.
		/// </summary>
		public static readonly ObjectIdentifier AES = ObjectIdentifier.Parse("2.16.840.1.101.3.4.1");
	}
}
