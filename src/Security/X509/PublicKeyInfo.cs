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
	using Security.Exceptions;

	/// <summary>
	/// Defines an X.509 subject public key info.
	/// </summary>
	public abstract class PublicKeyInfo
	{
		/// <summary>
		/// Gets the algorithm.
		/// </summary>
		/// <value>The algorithm.</value>
		public abstract AsymmetricMethod Algorithm { get; }

		/// <summary>
		/// Gets the platform-specific key information object.
		/// </summary>
		/// <value>
		/// The platform-specific key information object.
		/// </value>
		public abstract AsymmetricAlgorithm Key { get; }

		/// <summary>
		/// Gets the key identifier.
		/// </summary>
		/// <value>The key identifier.</value>
		public Byte[] KeyID { get => ToNode().GetOuterBytes().ToSHA1(); }

		/// <summary>
		/// Gets the algorithm class OID.
		/// </summary>
		/// <value>
		/// The algorithm class oid.
		/// </value>
		protected ObjectIdentifier AlgorithmClass { get; private set; }

		/// <summary>
		/// Loads the specified outer node.
		/// </summary>
		/// <param name="outernode">The outer node.</param>
		/// <returns>A instance of <see cref="PublicKeyInfo"/>.</returns>
		/// <exception cref="BERException"></exception>
		/// <exception cref="SecurityUnsupportedException">unsupported algorithm.</exception>
		public static PublicKeyInfo Load(BERNode outernode)
		{
			BERNode algpar, pubkey;
			PublicKeyInfo key = null;
			// SubjectPublicKeyInfo is a SEQUENCE of an AlgorithmIdentifier and a BIT STRING. The
			// AlgorithmIdentifier holds the algorithm OID and optional parameters; pubkey is null
			// when the parameters are absent.
			algpar = outernode.Nodes[0];
			ObjectIdentifier adjalgpar;
			Byte[] publickey = outernode.Nodes[1].GetBitString();
			adjalgpar = algpar.Nodes[0].GetObjectIdentifier();
			pubkey = 1 < algpar.Nodes.Count ? algpar.Nodes[1] : null;

			if (adjalgpar == ObjectIdentifiers.RSA)
			{
				// For RSA the bit string contents are themselves a DER sequence of modulus and
				// exponent, decoded by RSAPublicKeyInfo.
				key = new RSAPublicKeyInfo(publickey);
			}
			//
			// Deal with specific key info algorithm parameters.
			//
			else if (adjalgpar == ObjectIdentifiers.EC)
			{
				ObjectIdentifier ecparameters = pubkey.GetObjectIdentifier();

				// The cast to object forces a reference null test, bypassing any == operator
				// defined on ObjectIdentifier.
				if ((object)ecparameters != null)
				{
					key = new ECPublicKeyInfo(ecparameters, publickey);
				}
				else
				{
					throw new System.ArgumentException("E4761-10: expected ECC curve parameter.");
				}
			}
			else
			{
				throw new SecurityUnsupportedException("E2398-19: X509 unsupported algorithm, identifier " +
					outernode.Nodes[0].ToPrettyString() + ".");
			}

			//
			// Set algorithm type.
			//
			key.AlgorithmClass = adjalgpar;

			//
			// Return object.
			//
			return key;
		}

		/// <summary>
		/// Creates from algorithm available on the current platform.
		/// </summary>
		/// <param name="asyalg">The asyalg.</param>
		/// <returns></returns>
		/// <exception cref="System.NotSupportedException"></exception>
		public static PublicKeyInfo CreateFromAlgorithm(AsymmetricAlgorithm asyalg)
		{
			PublicKeyInfo pkb;

			// Only RSA keys can be wrapped from a platform object; EC and every other algorithm
			// throw NotSupportedException.
			if (asyalg is RSA)
			{
				pkb = new RSAPublicKeyInfo((RSA)asyalg);
			}
			else
			{
				throw new NotSupportedException("R4578-06: algorithm [" + asyalg + "] was not supported.");
			}

			return pkb;
		}

		/// <summary>
		/// Toes the node.
		/// </summary>
		/// <returns>An instance of <see cref="BERNode"/>.</returns>
		public BERNode ToNode()
		{
			// The algorithm identifier precedes the key bits, matching the order Load reads. KeyID
			// hashes this encoding with SHA-1 on every read, so it matches a certificate's id only
			// if re-encoding reproduces the same bytes.
			BERNode algnode = this.EncodeAlgorithmID();
			BERNode pubkeynode = this.EncodePublicKey();
			return BERNode.CreateSequence(algnode, pubkeynode);
		}

		/// <summary>
		/// Encodes the algorithm identifier.
		/// </summary>
		/// <returns></returns>
		protected virtual BERNode EncodeAlgorithmID()
		{
			AlgorithmConverter cc = new AlgorithmConverter();
			return cc.ConvertToAlgorithmIdentifier(this.Algorithm);
		}

		/// <summary>
		/// Encodes the public key.
		/// </summary>
		/// <returns></returns>
		protected abstract BERNode EncodePublicKey();
	}
}
