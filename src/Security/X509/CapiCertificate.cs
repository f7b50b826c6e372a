namespace Security.X509
{
	using Common;
	using Security.Exceptions;
	using Security.Interfaces.Certificates;
	using global::Serialization.BER;
	using System;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using Security.X500;
	using Security.X509.Extensions;

	/// <summary>
	/// CapiCertificate supports natively imported certificates created and supplied by .NET's
	/// built-in X.509 functionality.
	/// </summary>
	internal class CapiCertificate : X50XCertificate
	{
		/// <summary>
		/// Gets the algorithm.
		/// </summary>
		/// <value>
		/// The algorithm.
		/// </value>
		public override Object Algorithm { get => GetAlgorithm(); }

		/// <summary>
		/// Gets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public override String Name { get => _name; }

		/// <summary>
		/// Gets the certificate identifier.
		/// </summary>
		/// <value>
		/// The certificate identifier.
		/// </value>
		public override Byte[] CertificateID { get => _certid; }

		/// <summary>
		/// Gets the private key.
		/// </summary>
		/// <value>
		/// The private key.
		/// </value>
		public override AsymmetricAlgorithm PrivateKey { get => _cert.PrivateKey; }

		/// <summary>
		/// Gets the native.
		/// </summary>
		/// <value>
		/// The native.
		/// </value>
		public override X509Certificate2 Native { get => _cert; }

		/// <summary>
		/// Gets the hash as string.
		/// </summary>
		/// <value>
		/// The hash as string.
		/// </value>
		public override String CertHashString { get => _cert.GetCertHashString(); }

		/// <summary>
		/// Gets # indicating whether a not a certificate is valid.
		/// </summary>
		/// <value>True if valid; false otherwise.</value>
		public override Boolean IsValid { get => true; }

		/// <summary>
		/// Gets # indicating whether certificate is self-signed (true) or not (false).
		/// </summary>
		public override Boolean IsSelfSigned { get => _iselfsigned; }

		private readonly Byte[] _certid;
		private readonly X509Certificate2 _cert;
		private Boolean _iselfsigned;
		private String _name;

		public CapiCertificate(X509Certificate2 cert)
		{
			// The id is the SHA-256 of the DER bytes, 32 bytes long. Hashing the same bytes that
			// Initialize parses keeps the id and the parsed fields in step.
			Byte[] rawdata = cert.RawData;
			_cert = cert;
			_certid = rawdata.ToSHA256();
			Initialize(rawdata);
		}

		public CapiCertificate(Byte[] rawdata)
		{
			_cert = new X509Certificate2(rawdata);
			_certid = rawdata.ToSHA256();
			Initialize(rawdata);
		}

		public CapiCertificate(Byte[] rawdata, String password)
		{
			_cert = new X509Certificate2(rawdata, password);
			// The input may be a password-protected container rather than a bare certificate, so
			// the DER is re-read from the loaded certificate before hashing and parsing.
			rawdata = _cert.RawData;
			_certid = rawdata.ToSHA256();
			Initialize(rawdata);
		}

		private void Trace(String format, params Object[] args)
		{
			Log.Debug("[CapiCertificate] " + format, args);
		}

		/// <summary>
		/// Sets the private key.
		/// </summary>
		/// <param name="alg">The alg.</param>
		public override void SetPrivateKey(AsymmetricAlgorithm alg)
		{
			_cert.PrivateKey = alg;
		}

		/// <summary>
		/// Initializes the specified rawdata.
		/// </summary>
		/// <param name="rawdata">The rawdata.</param>
		/// <exception cref="CertificateFormatException"></exception>
		private void Initialize(Byte[] rawdata)
		{
			Byte[] subdn = _cert.SubjectName.RawData;
			this.Subject = new X500.DistinguishedName(subdn);
			Byte[] issdn = _cert.IssuerName.RawData;
			this.Issuer = new X500.DistinguishedName(issdn);
			// Self-signed here means the raw subject and issuer name encodings are byte-identical;
			// no signature is checked.
			_iselfsigned = ByteArrayComparer.CompareS(subdn, issdn) == 0;
			//
			// Obtain AsymmetricMethod.
			//
			BERNode node = BERNode.Parse(rawdata);
			BERNode root = node.Nodes[0]; // TBSCert SEQUENCE

			// TBSCertificate fields are version, serial, signature, issuer, validity, subject and
			// subjectPublicKeyInfo. A version 1 certificate omits the explicit version field,
			// which shifts the key info from index 6 to 5.
			Int32 keyinfoindex = _cert.Version == 1 ? 5 : 6;

			// Too few children for the key info index means the structure is truncated, so this
			// raises a format error rather than an index exception.
			if (root.Nodes.Count < keyinfoindex + 1)
			{
				throw new CertificateFormatException("E2553-01: CAPI missing [PublicKeyInfo] in X.509 certificate data.");
			}

			this.KeyInfo = PublicKeyInfo.Load(root.Nodes[keyinfoindex]);

			//
			// Obtain Serial Number from TBSCertificate.
			//
			this.SerialNumber = _cert.GetSerialNumber();

			//
			// Name from distinguished name.
			//
			_name = Security.Converters.DistinguishedNameConverter.ConvertToPrincipalName(this.Subject);

			//
			// Enumerate extension data.
			//
			X509ExtensionEnumerator extenum = _cert.Extensions.GetEnumerator();

			// Every extension goes through the factory. Unregistered OIDs still come back as
			// unknown extensions, so only a null result is skipped with a warning.
			while (extenum.MoveNext())
			{
				X509Extension extension = extenum.Current;
				ObjectIdentifier oid = ObjectIdentifier.Parse(extension.Oid.Value);
				//
				// Load instance of extension type for validation.
				//
				ExtensionBase value = ExtensionFactory.Load(oid, extension.Critical, extension.RawData);
				value.DisplayName = extension.Oid.FriendlyName;

				if (value != null)
				{
					this.Extensions.Add(value);
				}
				else
				{
					Log.Warning("W2553-02: CAPI certificate extension {0} not processed.",
						extension.Oid.FriendlyName.Quote());
				}
			}
		}



		/// <summary>
		/// Gets the algorithm.
		/// </summary>
		/// <returns>The read-only algorithm (or exception).</returns>
		private Object GetAlgorithm()
		{
			// Returns the runtime type of the key info, such as RSAPublicKeyInfo, not an algorithm
			// object.
			return KeyInfo.GetType();
		}
	}
}
