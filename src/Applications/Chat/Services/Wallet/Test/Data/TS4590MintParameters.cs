using Applications.Chat.Data.Wallet;

namespace Applications.Chat.Services.Wallet.Test.Data
{
   /// <summary>
   /// The parameter block of the MINT COIN operation.
   /// </summary>
   internal class TS4590MintParameters
   {
      /// <summary>
      /// The URI of the account into which the results of this operation should be assigned.
      /// </summary>
      public string AccountURI;

      /// <summary>
      /// The value amount to be minted.
      /// </summary>
      public VoucherAmount Amount;

      /// <summary>
      /// The key of the minting account's most recent account block
      /// </summary>
      public string PreviousBlockKey;
   }
}
