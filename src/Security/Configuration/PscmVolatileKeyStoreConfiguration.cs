namespace Security.Configuration
{
    /// <summary>
    /// Password-protected key store kept in memory only.
    /// </summary>
    public class PscmVolatileKeyStoreConfiguration : PscmKeyStoreConfiguration
    {
        public override bool IsTemporary => true;
    }
}
