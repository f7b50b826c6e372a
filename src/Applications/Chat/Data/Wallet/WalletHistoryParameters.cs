/*
 * Paging and sorting input for history: offset, fetch count, sort key, direction.
 */
namespace Applications.Chat.Data.Wallet
{
	public class WalletHistoryParameters
	{
		public int Offset;

		public int Fetch;

		public string SortingKey;

		public bool Descending;
	}
}
