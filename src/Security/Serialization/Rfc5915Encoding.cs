using Serialization.BER;
using Security.Exceptions;
using System;

namespace Security.Serialization
{
	/// <summary>
	/// Encoding routines for elliptic curve private keys.
	/// </summary>
	public static class Rfc5915Encoding
	{
		/// <summary>
		/// Encode RFC5915 structure:
		/// ECPrivateKey ::= SEQUENCE {
		///     version        INTEGER { ecPrivkeyVer1(1) } (ecPrivkeyVer1),
		///     privateKey     OCTET STRING,
		///     parameters [0] ECDomainParameters {{ SECGCurveNames }} OPTIONAL,
		///     publicKey  [1] BIT STRING OPTIONAL
		/// }
		/// </summary>
		public static byte[] EncodePrivateKey(ObjectIdentifier domain, byte[] privatekey, byte[] publickey)
		{
			// Both optional fields are always written, with the domain OID under [0] and the
			// public key under [1].
			BERWriter writer = new BERWriter();
			writer.WriteStartSequence();
			// INTEGER = 1
			writer.WriteInteger(1);
			// PrivateKey
			writer.WriteOctetString(privatekey);
			// parameters
			writer.WriteNode(BERNode.CreateContextSpecific(0, BERNode.CreateObjectIdentifier(domain)));
			// public point key
			writer.WriteNode(BERNode.CreateContextSpecific(1, BERNode.CreateBitString(publickey)));
			writer.WriteEndElement();
			return writer.DocumentNode.GetOuterBytes();
		}
		/// <summary>
		/// Decode the RFC5915 format.
		/// </summary>
		public static byte[] DecodePrivateKey(byte[] data, out ObjectIdentifier domain)
		{
			try
			{
				BERReader reader = new BERReader(data);
				reader.ReadStartSequence();
				int version = reader.ReadInt32();
				byte[] privatekey = reader.ReadOctetString();
				// The domain stays null when the [0] element is absent, so callers must handle a
				// null domain.
				domain = null;
				while (!reader.Read().IsEndTag)
				{
					var tag = reader.Node.Tag;
					// Constructed context tags are matched here, which fits the explicit [0] and
					// [1] wrapping that EncodePrivateKey writes.
					if (tag == new Tag(TagClass.CONTEXT, true, 0))
						// domain 
						domain = reader.ReadObjectIdentifier();
					else if (tag == new Tag(TagClass.CONTEXT, true, 1))
						// public key
						reader.ReadOctetString();
					else
						reader.Skip();
				}
				return privatekey;
			}
			catch (Exception e)
			{
				// Any failure, including truncated or malformed input, surfaces as
				// KeyStoreFormatException with the original exception as its inner exception.
				throw new KeyStoreFormatException("E3518-03: private key decoding error.", e);
			}
		}

	}
}
