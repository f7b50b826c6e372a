using Security.Interfaces.KeyStores;

namespace Security.Configuration
{
    /// <summary>
    /// Base of the key store configurations that take a password with their label.
    /// </summary>
    public abstract class PscmKeyStoreConfiguration : KeyStoreConfiguration
    {
        public override string[] FreeParameters => new string[] { "Label", "Password" };
    }
}
