namespace Applications.Chat.Services.Wallet.Test.Data
{
   /// <summary>
   /// The result of the previous issued TEST scheme (ITS4590Minter#Mint).
   /// </summary>
   internal class TS4590MintResult
   {
      /// <summary>
      /// The newly created coin.
      /// </summary>
      public string Coin;

      /// <summary>
      /// The minter signature.
      /// </summary>
      public TS4590Signature Signature;
   }
}
