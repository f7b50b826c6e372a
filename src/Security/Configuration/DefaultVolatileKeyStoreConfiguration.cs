using Security.Interfaces.KeyStores;

namespace Security.Configuration
{
    /// <summary>
    /// Key store kept in memory only: its keys are gone when it is closed.
    /// </summary>
    public class DefaultVolatileKeyStoreConfiguration : KeyStoreConfiguration
    {
        public override bool IsTemporary => true;
    }
}
