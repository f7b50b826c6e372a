namespace Applications.Chat.Services.Wallet.Test.History
{
   /// <summary>
   /// A model item that captures a transfer send during test scheme scanning.
   /// </summary>
   internal class TransferItem : TransactionItem
   {
      /// <summary>
      /// Attaching one marks its coin as InFlight in CoinStatus.
      /// </summary>
      public override ItemKind Kind => ItemKind.Transfer;
   }
}
