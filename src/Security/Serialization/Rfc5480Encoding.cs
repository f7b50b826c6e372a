using Serialization.BER;

namespace Security.Serialization
{
	/// <summary>
	/// Encoding routines for elliptic curve public keys.
	/// </summary>
	public static class Rfc5480Encoding
	{

		/// <summary>
		/// Encode RFC 5480 structure:
		/// SubjectPublicKeyInfo ::= SEQUENCE  {
		///	   Algorithm
		///       Algorithm OBJECT IDENTIFIER,  (EC)
		///       Domain OBJECT IDENTIFIER      (secp256r1 | secp384r1 | secp521r1),
		///     PublicKey BIT STRING,(encoded :external representation octet string)
		///   }
		/// </summary>
		public static byte[] EncodePublicKey(string domainsoid, byte[] key)
		{
			// The dotted text is parsed here, so malformed OID text fails before any encoding
			// starts.
			return EncodePublicKey(ObjectIdentifier.Parse(domainsoid), key);
		}
		/// <summary>
		/// Encode RFC 5480 structure:
		/// SubjectPublicKeyInfo ::= SEQUENCE  {
		///	   Algorithm
		///       Algorithm OBJECT IDENTIFIER,  (EC)
		///       Domain OBJECT IDENTIFIER      (secp256r1 | secp384r1 | secp521r1),
		///     PublicKey BIT STRING,(encoded :external representation octet string)
		///   }
		/// </summary>
		public static byte[] EncodePublicKey(ObjectIdentifier domain, byte[] key)
		{
			// This is id-ecPublicKey, the same value as ObjectIdentifiers.EC.
			var ec = ObjectIdentifier.Parse("1.2.840.10045.2.1");
			BERWriter writer = new BERWriter();
			writer.WriteStartSequence();
			{
				// The inner AlgorithmIdentifier sequence must be closed before the bit string is
				// written, so the key becomes its sibling rather than its child.
				writer.WriteStartSequence();
				writer.WriteNode(BERNode.CreateObjectIdentifier(ec));
				writer.WriteNode(BERNode.CreateObjectIdentifier(domain));
				writer.WriteEndElement();
				// The key bytes go into the BIT STRING as given, so the caller supplies the
				// already encoded point.
				writer.WriteNode(BERNode.CreateBitString(key));
			}
			writer.WriteEndElement();
			return writer.DocumentNode.GetOuterBytes();
		}

	}
}
