using DORLERIA.Security.Data;

namespace DORLERIA.Replication.Data
{
    /// <summary>
    /// Encapsulates a protected publication 
    /// </summary>
    public class ProtectedPublication
    {
        /// <summary>
        /// Gets or sets the key identifier.
        /// </summary>
        /// <value>The key identifier.</value>
        public string KeyIdentifier;

        /// <summary>
        /// Gets the protected content.
        /// </summary>
        /// <value>The protected content.</value>
        public byte[] ProtectedContent;

        /// <summary>
        /// Gets the source of the protective agent
        /// </summary>
        public CryptogramSource KeySource;
    }
}
