namespace Applications.Chat.Services.Wallet.Test.History
{
   /// <summary>
   /// A model item that captures the manifest (header) block of the test scheme's
   /// representation of the chained entity. This item always occurs as the first
   /// item of any chained history.
   /// </summary>
   internal class ManifestItem : HistoryItem
   {
      public string SchemeURI;
      public string Unit;
      /// <summary>
      /// Kept only as a field of the first block of a history.
      /// </summary>
      public string Nonce;

      public override ItemKind Kind => ItemKind.Manifest;
   }
}
