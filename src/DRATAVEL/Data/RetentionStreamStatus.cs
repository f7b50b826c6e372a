/*
 * Reports a stream's key, file size and item kind code.
 */
namespace DRATAVEL.Data
{
	public class RetentionStreamStatus
	{
		public byte[] StreamKey;
		public long FileSize;
		public int ItemKind;

		public RetentionStreamStatus()
		{ }
	}
}
