using Security.Interfaces.KeyStores;

namespace Security.Interfaces
{
    /// <summary>
    /// Snapshot of selected key store parameters. Later changes to ksp are not seen here, and ksp
    /// must not be null.
    /// </summary>
    public class CatalogOpenParameters
	{
        /// <summary>
        /// Gets the path of the key store database.
        /// </summary>
        /// <value>The path of the key store database.</value>
        public readonly string Path;
        /// <summary>
        /// Gets the remote location of the key store database.
        /// </summary>
        /// <value>The remote location of the key store database.</value>
        public readonly string URL;
        /// <summary>
        /// Gets the label of the key store database.
        /// </summary>
        /// <value>The label of the key store database.</value>
        public readonly string Label;
        /// <summary>
        /// Gets the password protecting the key store database.
        /// </summary>
        /// <value>The password protecting the key store database.</value>
        public readonly object Password;
        /// <summary>
        /// Gets the database connection factory.
        /// </summary>
        /// <value>
        /// The connection factory.
        /// </value>
        public readonly object Factory;
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ksp">The key store parameters to take the values from.</param>
        public CatalogOpenParameters(KeyStoreParameters ksp)
        {
            // RemoteLocation, ProtectionFactory, UserContext and EnableOuterProtection are not
            // carried over.
            Path = ksp.Path;
            URL = ksp.URL;
            Label = ksp.Label;
            Password = ksp.Password;
            Factory = ksp.ConnectionFactory;
        }
    }
}
