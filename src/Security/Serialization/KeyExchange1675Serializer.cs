using Common;
using System;
using System.IO;
using Security;
using Serialization.BER;

namespace Security.Serialization
{
	/// <summary>
	/// Converts key exchange structures to a serialized form, and back.
	/// </summary>
	public class KeyExchange1675Serializer
	{
		/// <summary>
		/// Serialize the argument into a form suitable for transport.
		/// </summary>
		public byte[] Serialize(KeyEncryptionCryptogramInformation argument)
		{
			// Deserialize rejects any identifier but KeyCryptogram1675, so the literal 35 must
			// equal that member's value. The correlator, 7, follows it.
			using (var s = new MemoryStream())
			{
				// cryptogram syntax identifier
				s.WriteVarInteger(35L);
				// correlator
				s.WriteVarInteger(7L);
				// C1
				s.WriteVarBuffer(argument.C1);
				// C2
				s.WriteVarBuffer(argument.C2);
				// Q
				s.WriteVarBuffer(argument.Q);
				return s.ToArray();
			}
		}
		/// <summary>
		/// Deserialize the argument into an argument structure.
		/// </summary>
		public KeyEncryptionCryptogramInformation Deserialize(byte[] data)
		{
			var s = new MemoryStream(data);
			// The identifier must come first. It is narrowed to int before the enum cast.
			SecuritySerializationIdentifier id = (SecuritySerializationIdentifier)(int)s.ReadVarInteger();
			if (id != SecuritySerializationIdentifier.KeyCryptogram1675)
				throw new ArgumentException("[KeyExchange1675Serializer] cryptogram syntax mismatch.");

			var argument = new KeyEncryptionCryptogramInformation();
			var correlator = s.ReadVarInteger();
			// Buffers are read in exactly the order Serialize writes them.
			argument.C1 = s.ReadVarBuffer();
			argument.C2 = s.ReadVarBuffer();
			argument.Q = s.ReadVarBuffer();
			return argument;
		}
	}
}
