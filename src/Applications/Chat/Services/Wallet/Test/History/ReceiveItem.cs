namespace Applications.Chat.Services.Wallet.Test.History
{
   /// <summary>
   /// A model item that captures a transfer receive during test scheme scanning.
   /// </summary>
   internal class ReceiveItem : TransactionItem
   {
      /// <summary>
      /// Attaching one marks its coin as Received in CoinStatus.
      /// </summary>
      public override ItemKind Kind => ItemKind.Receive;
   }
}
