namespace Security.Interfaces.Catalogs
{
    /// <remarks>
    /// A CatalogKeyRecord plays a communication purpose between a Key and a
    /// KeyStore.
    /// </remarks>
    public class CatalogKeyRecord
	{
		/// <summary>
		/// Every field starts null. Nothing checks that KeyID matches the key bytes.
		/// </summary>
		public object KeyKind;
		public byte [] KeyID;
		public byte [] PublicKey;
		public byte [] PrivateKey;
		public string [] Labels;
		public string [] Qualifiers;
		public CatalogAttribute [] Attributes;
	}
}
