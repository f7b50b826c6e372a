namespace Applications.Chat.Services.Wallet.Test.Data
{
   /// <summary>
   /// Models a signature attached to a TS4590 block.
   /// </summary>
   internal class TS4590Signature
   {
      /// <summary>
      /// The cryptographic identifier of the key used to create the signature.
      /// </summary>
      public string Signer;

      /// <summary>
      /// Gets the kind of signature.
      /// </summary>
      public string Kind;

      /// <summary>
      /// Gets the signature without its prenex.
      /// </summary>
      public string Signature;
   }
}
