/*
 * Unwrapped container key: an algorithm tag, the file encryption key and a seeding offset.
 */
namespace SOLDATRA.BlockDevices.Data
{
	public class ContainerKeyMaterial
	{
		public ContainerProtectionAlgorithm Algorithm;
		public byte[] FileEncryptionKey;
		public long SeedingOffset;

		public ContainerKeyMaterial()
		{
		}
	}
}
