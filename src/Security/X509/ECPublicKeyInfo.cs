namespace Security.X509
{
	using Security.Converters;
	using Security.Methods;
	using Security.Methods.Asymmetric;
	using global::Serialization.BER;
	using System;
	using System.Security.Cryptography;
	using Security.X500;
	using Common;

	/// <summary>
	/// Defines an elliptic-curve DSA subject public key info.
	/// </summary>
	internal class ECPublicKeyInfo : PublicKeyInfo
	{
		/// <summary>
		/// Gets the algorithm.
		/// </summary>
		/// <value>The algorithm.</value>
		public override AsymmetricMethod Algorithm { get => new ECDSAPublicKey(); }

		/// <summary>
		/// Gets the native key.
		/// </summary>
		/// <value>
		/// The native key.
		/// </value>
		public override AsymmetricAlgorithm Key { get => _dsa; }

		private ECDsa _dsa;
		private ECCurve _curve;

		/// <summary>
		/// Initializes a new instance of the <see cref="ECPublicKeyInfo"/> class.
		/// </summary>
		public ECPublicKeyInfo(ObjectIdentifier algpar, Byte[] argument)
		{
			_curve = SelectCurve(algpar);
			this.Decode(argument);
		}

		private ECCurve SelectCurve(ObjectIdentifier algpar)
		{
			// The curve comes from the named-curve OID in the algorithm parameters. An OID the
			// platform does not know makes the OID lookup throw.
			return ECCurve.CreateFromOid(Oid.FromOidValue(algpar.ToString(), OidGroup.All));
		}

		/// <summary>
		/// Encodes the algorithm identifier.
		/// </summary>
		/// <returns></returns>
		protected override BERNode EncodeAlgorithmID()
		{
			BERNode algnode = BERNode.CreateObjectIdentifier(AlgorithmConverter.GetAlgorithmIdentifier(this.Algorithm));
			// The curve OID is written as the algorithm parameter so the curve chosen on load can
			// be recovered from this encoding.
			BERNode curvenode = BERNode.CreateObjectIdentifier(_curve.Oid.Value);
			BERNode node = BERNode.CreateSequence(algnode, curvenode);
			return node;
		}

		/// <summary>
		/// Encodes the public key.
		/// </summary>
		/// <returns></returns>
		protected override BERNode EncodePublicKey()
		{
			return BERNode.CreateBitString(this.Encode());
		}

		private byte[] Encode()
		{
			ECParameters parameters = _dsa.ExportParameters(false);
			byte[] data = new byte[1 + parameters.Q.X.Length + parameters.Q.Y.Length];
			// 0x04 marks an uncompressed point: one prefix byte, then X, then Y, each at the full
			// coordinate width.
			data[0] = 0x04;
			Array.Copy(parameters.Q.X, 0, data, 1, parameters.Q.X.Length);
			Array.Copy(parameters.Q.Y, 0, data, 1 + parameters.Q.X.Length, parameters.Q.Y.Length);
			return data;
		}

		private void Decode(byte[] argument)
		{
			// Assumes the uncompressed layout written by Encode. For a 65-byte P-256 point, size
			// is (65 - 1) / 2 = 32, and the prefix byte is skipped.
			Int32 size = (argument.Length - 1) / 2;
			ECParameters parameters = new ECParameters();
			parameters.Curve = this._curve;
			parameters.Q = new ECPoint();
			parameters.Q.X = argument.Extract(1, size);
			parameters.Q.Y = argument.Extract(1 + size, size);
			_dsa = ECDsa.Create(parameters);
		}
	}
}
