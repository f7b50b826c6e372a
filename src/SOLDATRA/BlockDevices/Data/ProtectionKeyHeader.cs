/*
 * Header block holding one key's protection record: the method name, the key identifier, and the
 * cryptogram that wraps the container protection key for that identifier.
 */
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.BlockDevices.Data
{
	public class ProtectionKeyHeader :
		BlockHeader
	{
		public string MethodIdentifier;
		public byte[] EncodedCryptogram;
		public string KeyIdentifier;
		
		public override BlockType Type
			=> BlockType.ProtectionKey;

		public ProtectionKeyHeader()
		{
		}

		public ProtectionKeyHeader(string methodidentifier, string keyid, byte[] cryptogram)
		{
			this.EncodedCryptogram = cryptogram;
			this.MethodIdentifier = methodidentifier;
			this.KeyIdentifier = keyid;
		}

		public override string ToString()
		{
			// The null-conditional makes a missing cryptogram print with an empty length.
			return ("KEYP(" + this.KeyIdentifier + ", " + this.EncodedCryptogram?.Length + ")");
		}
	}
}
