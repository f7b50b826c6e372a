namespace Applications.Chat.Services.Wallet.Test.Data
{
   /// <summary>
   /// The parameter block of the coin operations.
   /// </summary>
   internal class TS4590CoinParameters
   {
      /// <summary>
      /// The URI of the account who will become the new holder of the coin.
      /// </summary>
      public string AccountURI;

      /// <summary>
      /// The name of the coin being operated on.
      /// </summary>
      public string Coin;

      /// <summary>
      /// Used both to consume and to inquire; an inquiry reads only Coin, a melt also stores
      /// AccountURI in its history record.
      /// </summary>
      public TS4590CoinParameters(string uri, string coin)
      {
         AccountURI = uri;
         Coin = coin;
      }
   }
}
