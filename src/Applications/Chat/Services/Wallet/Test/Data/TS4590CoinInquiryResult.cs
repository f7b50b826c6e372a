using Applications.Chat.Data.Wallet;

namespace Applications.Chat.Services.Wallet.Test.Data
{
   /// <summary>
   /// Models an inquiry result originated by the TEST minter.
   /// </summary>
   internal class TS4590CoinInquiryResult
   {
      /// <summary>
      /// Set to NotConsumed, Consumed or NotFound by the repository's inquiry work.
      /// </summary>
      public TransferDisposition Disposition;
   }
}
