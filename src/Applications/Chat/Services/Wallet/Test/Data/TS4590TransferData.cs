namespace Applications.Chat.Services.Wallet.Test.Data
{
   /// <summary>
   /// The payload data carried in a TS4590 transfer.
   /// </summary>
   internal class TS4590TransferData
   {
      /// <summary>
      /// The amount transferred.
      /// </summary>
      public string AmountText;

      /// <summary>
      /// The unit being transferred.
      /// </summary>
      public string Unit;

      /// <summary>
      /// Any text to accompany the transfer.
      /// </summary>
      public string ReferenceText;

      /// <summary>
      /// The coin referenced.
      /// </summary>
      public string Coin;

      /// <summary>
      /// The scheme being transferred.
      /// </summary>
      public string Scheme;
   }
}
