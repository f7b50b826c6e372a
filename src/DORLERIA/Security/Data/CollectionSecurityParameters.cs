using DORLERIA.Publications;

using Security.Context;

namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Which collection's protection key is acquired, where, by whom, and for which participants.
    /// </summary>
    public class CollectionSecurityParameters
    {
        /// <summary>
        /// The credential that searches for, decrypts and publishes the key.
        /// </summary>
        public ISecurityContext Actor { get; set; }

        public string CollectionURI { get; set; }

        /// <summary>
        /// The repository the key is published in.
        /// </summary>
        public IRepositoryLocator Repository { get; set; }

        /// <summary>
        /// True to create and publish a new key when none is found.
        /// </summary>
        public bool AllowCreate { get; set; }

        /// <summary>
        /// Finds the certificates of participants that hold no security context yet.
        /// </summary>
        public ICertificateResolver Resolver { get; set; }

        /// <summary>
        /// The sharing group whose participants get the key; null for none.
        /// </summary>
        public SharingGroup SG { get; set; }
    }
}
