/*
 * Header block with an opaque verifier payload; ContainerProtection puts either protected
 * container key material or a fixed marker here.
 */
using SOLDATRA.BlockDevices.Abstract;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.BlockDevices.Data
{
	public class ProtectionVerificationHeader : BlockHeader
	{
		public byte[] Data;

		public override BlockType Type
			=> BlockType.ProtectionVerifier;

		public override string ToString()
		{
			return ("VERF(" + this.Data.Length + ")");
		}

		public ProtectionVerificationHeader()
		{
		}
	}
}
