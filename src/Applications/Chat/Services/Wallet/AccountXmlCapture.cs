/*
 * Pairs a stream offset with the digest of the bytes before it.
 */
namespace Applications.Chat.Services.Wallet
{
	public class AccountXmlCapture
	{
		public long Position;

		public byte[] Digest;
	}
}
