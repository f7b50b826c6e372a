namespace Applications.Chat.Services.Wallet.Test.Data
{
   /// <summary>
   /// The result of the previously-issued TEST scheme (ITS4590Minter#ConsumeCoin).
   /// </summary>
   internal class TS4590CoinConsumeResult
   {
      /// <summary>
      /// The unit of the melted coin.
      /// </summary>
      public string Unit;

      /// <summary>
      /// The amount of the melted coin. 
      /// </summary>
      public string AmountText;
   }
}
