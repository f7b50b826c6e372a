/*
 * Holds the raw bytes of a transfer message to receive.
 */
namespace Applications.Chat.Data.Wallet
{
	public class ReceiveParameters
	{
		public byte[] TransferMessage;
	}
}
