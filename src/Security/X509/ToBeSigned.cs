namespace Security.X509
{
	using Security.Converters;
	using Security.Exceptions;
	using Security.Interfaces.Certificates;
	using Security.X500;
	using Common;
	using global::Serialization.BER;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;

	/// <summary>
	/// Defines ASN.1 X.509 ToBeSigned, used to hold certificate parameters prior to signing.
	/// </summary>
	public class ToBeSigned : ICanBeSigned
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ToBeSigned" /> class.
		/// </summary>
		public ToBeSigned ()
		{
			_extensions = new List<ICertificateExtension> ();
			// An encoded version of 2 denotes an X.509 version 3 certificate, since the value is
			// zero-based. Version 3 is needed because extensions are written.
			Version = 2;
		}

		/// <summary>
		/// Gets or sets the version.
		/// </summary>
		/// <value>The version.</value>
		public Nullable<int> Version { get; set; }

		/// <summary>
		/// Gets or sets the serial number.
		/// </summary>
		/// <value>The serial number.</value>
		public Byte[] SerialNumber { get; set; }

		/// <summary>
		/// Gets or sets the signature algorithm.
		/// </summary>
		/// <value>The signature algorithm.</value>
		public Methods.SignatureMethod SignatureAlgorithm { get; set; }

		/// <summary>
		/// Gets or sets the issuer.
		/// </summary>
		/// <value>The issuer.</value>
		public DistinguishedName Issuer { get; set; }

		/// <summary>
		/// Gets or sets the not before.
		/// </summary>
		/// <value>The not before.</value>
		public Nullable<DateTime> NotBefore { get; set; }

		/// <summary>
		/// Gets or sets the not after.
		/// </summary>
		/// <value>The not after.</value>
		public Nullable<DateTime> NotAfter { get; set; }

		/// <summary>
		/// Gets or sets the subject.
		/// </summary>
		/// <value>The subject.</value>
		public DistinguishedName Subject { get; set; }

		/// <summary>
		/// Gets or sets the subject public key info.
		/// </summary>
		/// <value>The subject public key info.</value>
		public PublicKeyInfo KeyInfo { get; set; }

		/// <summary>
		/// Gets or sets the extensions.
		/// </summary>
		/// <value>The extensions.</value>
		public IList<ICertificateExtension> Extensions { get => _extensions; }

		/// <summary>
		/// Gets the key identifier.
		/// </summary>
		/// <value>The key identifier.</value>
		public String KeyID { get => GetKeyIdentifier(); }

		/// <summary>
		/// Validates this instance.
		/// </summary>
		public void Validate()
		{
			List<Exception> exceptions = new List<Exception>();

			// Every public property with a setter is treated as required, so adding a settable
			// property makes it mandatory for encoding.
			foreach (PropertyInfo pi in this.GetType().GetProperties())
			{
				//
				// Ignore calculated properties.
				//
				if (null == pi.SetMethod)
				{
					// Extensions and KeyID have no setter and are never checked, so an empty
					// extension list is allowed.
					continue;
				}

				//
				// Ensure value is set.
				//
				Object value = pi.GetValue(this);

				if (value == null)
				{
					exceptions.Add(new CertificateElementMissingException(
						"certificate property " + pi.Name.Quote() + " is not set."));
				}
			}

			//
			// Finally, stop here if there were any exceptions.
			//
			if (exceptions.Any())
			{
				// All missing properties are reported together rather than stopping at the first.
				throw new AggregateException("certificate validation failed.", exceptions);
			}
		}

		#region ICanBeSigned Members

		/// <summary>
		/// Gets the content.
		/// </summary>
		/// <value>The content.</value>
		Byte[] ICanBeSigned.Content
		{
			get
			{
				// The signed bytes are re-encoded, and Validate runs, on each read. Any property
				// change between reads changes the bytes.
				return this.ToNode().GetOuterBytes();
			}
		}

		#endregion

		#region Virtual Members

		/// <summary>
		/// Gets the key identifier.
		/// </summary>
		/// <returns>A <see cref="String"/> containing the key identifier.</returns>
		protected virtual String GetKeyIdentifier()
		{
			// Base32 of the SHA-1 over the encoded key info; null when no key info is set.
			return KeyInfo == null ? null : KeyInfo.KeyID.ToBase32();
		}

		#endregion

		#region BER

		/// <summary>
		/// Toes the node.
		/// </summary>
		/// <returns>An instance of <see cref="BERNode"/>.</returns>
		public BERNode ToNode()
		{
			// Validating first ensures that Version.Value and the DateTime casts below never meet
			// a null.
			this.Validate();

			BERNode root = BERNode.CreateSequence();
			// Fields go in TBSCertificate order, with the version wrapped in explicit [0].
			root.Nodes.Add(BERNode.CreateContextSpecific(0, BERNode.CreateSignedInteger(Version.Value)));
			root.Nodes.Add(BERNode.CreateUnsignedInteger(SerialNumber));
			root.Nodes.Add(new AlgorithmConverter().ConvertToAlgorithmIdentifier(SignatureAlgorithm));
			root.Nodes.Add(Issuer.ToNode());

			BERNode validnode = BERNode.CreateSequence();
			// UTCTime is used for both validity bounds regardless of year.
			validnode.Nodes.Add(BERNode.CreateUTCTime((DateTime)NotBefore));
			validnode.Nodes.Add(BERNode.CreateUTCTime((DateTime)NotAfter));
			root.Nodes.Add(validnode);
			root.Nodes.Add(Subject.ToNode());
			root.Nodes.Add(KeyInfo.ToNode());

			// The [3] extensions wrapper is left out entirely when there are none, since the
			// extensions sequence may not be empty.
			if (_extensions.Count > 0)
			{
				IEnumerable<BERNode> enumeration = _extensions.Select(e => e.ToNode());
				BERNode snode = BERNode.CreateSequence(enumeration.ToArray());
				root.Nodes.Add(BERNode.CreateContextSpecific(3, snode));
			}

			return root;
		}
		#endregion

		#region Fields

		private List<ICertificateExtension> _extensions;

		#endregion
	}
}
