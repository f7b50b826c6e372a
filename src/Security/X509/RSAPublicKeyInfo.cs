namespace Security.X509
{
	using Security.Converters;
	using Security.Methods;
	using Security.Methods.Asymmetric;
	using global::Serialization.BER;
	using System;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using Common;
	using Security.X500;

	/// <summary>
	/// Defines a PKCS #1 X.509 RSA public subject public key.
	/// </summary>
	public class RSAPublicKeyInfo : PublicKeyInfo
	{
		/// <summary>
		/// Gets the algorithm.
		/// </summary>
		/// <value>The algorithm.</value>
		public override AsymmetricMethod Algorithm => _algorithm;

		/// <summary>
		/// Gets or sets the modulus.
		/// </summary>
		/// <value>The modulus.</value>
		public byte[] Modulus
		{
			get => _modulus;
			// Each setter discards a built key, so Key never reflects a stale modulus or exponent.
			set { _modulus = value; this.InvalidateKey(); }
		}

		/// <summary>
		/// Gets or sets the public exponent.
		/// </summary>
		/// <value>The public exponent.</value>
		public byte[] PublicExponent
		{
			get => _exponent;
			set { _exponent = value; this.InvalidateKey(); }
		}

		/// <summary>
		/// Gets the .NET platform object.
		/// </summary>
		/// <value>
		/// The platform object.
		/// </value>
		public override AsymmetricAlgorithm Key => _key.Value;

		/// <summary>
		/// Initializes a new instance of the <see cref="RSAPublicKeyInfo">class</see>.
		/// </summary>
		public RSAPublicKeyInfo() : base()
		{
			// Ensures _key is non-null before any setter or Key access.
			this.InvalidateKey();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RSAPublicKeyInfo"/> class.
		/// </summary>
		/// <param name="content">The content.</param>
		public RSAPublicKeyInfo(Byte[] content)
			: this()
		{
			Decode(content);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RSAPublicKeyInfo"/> class.
		/// </summary>
		/// <param name="rsa">The rasa.</param>
		public RSAPublicKeyInfo(RSA rsa)
			: this()
		{
			RSAParameters parameters = rsa.ExportParameters(false);
			PublicExponent = parameters.Exponent;
			Modulus = parameters.Modulus;
		}

		private void InvalidateKey()
		{
			// A lazy that has not been evaluated yet reads the fields only when first evaluated,
			// so it is reused. Only an already built key needs replacing.
			if (_key == null || this._key.IsValueCreated)
			{
				_key = new Lazy<AsymmetricAlgorithm>(ValidateKey);
			}
		}

		private AsymmetricAlgorithm ValidateKey()
		{
			// Builds a public-only provider from the current modulus and exponent; the import
			// throws if either is missing.
			RSACryptoServiceProvider RSA = null;
			RSAParameters UserKey = new RSAParameters();
			UserKey.Modulus = this.Modulus;
			UserKey.Exponent = this.PublicExponent;
			RSA = new RSACryptoServiceProvider();
			RSA.ImportParameters(UserKey);
			return RSA;
		}

		/// <summary>
		/// Encodes the public key.
		/// </summary>
		/// <returns></returns>
		protected override BERNode EncodePublicKey()
		{
			// The bit string holds the full DER sequence of modulus and exponent, tag and length
			// included, which Decode parses back.
			return BERNode.CreateBitString(this.Encode().GetOuterBytes());
		}

		private void Decode(Byte[] content)
		{
			BERNode rootnode = BERNode.Parse(content);
			// Values are read as unsigned integers, matching the unsigned encoding used in Encode.
			this.Modulus = rootnode.Nodes[0].GetUnsignedInteger();
			this.PublicExponent = rootnode.Nodes[1].GetUnsignedInteger();
		}

		private BERNode Encode()
		{
			return BERNode.CreateSequence(
				BERNode.CreateUnsignedInteger(this.Modulus),
				BERNode.CreateUnsignedInteger(this.PublicExponent));
		}

		private Lazy<AsymmetricAlgorithm> _key;
		private byte[] _exponent;
		private byte[] _modulus;

		private static readonly AsymmetricMethod _algorithm = new RSAPublicKey();
	}
}
