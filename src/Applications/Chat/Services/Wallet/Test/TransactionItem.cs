using Applications.Chat.Data.Wallet;

namespace Applications.Chat.Services.Wallet.Test
{
   /// <summary>
   /// The abstract base for each type of history item that manages a coin amount.
   /// </summary>
   internal abstract class TransactionItem : HistoryItem
   {
      public VoucherAmount Amount;
      public string Coin;
      /// <summary>
      /// Per-item text, kept separately from the amount and coin.
      /// </summary>
      public string ReferenceText;
   }
}
