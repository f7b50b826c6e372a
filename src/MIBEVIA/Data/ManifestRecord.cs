using System.Collections.Generic;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Data
{
    /// <summary>
    /// The first record of an account: the account's public key, its selector and manifest items.
    /// </summary>
    public class ManifestRecord : Record
    {
        public CredentialData PublicKey;
        public byte[] AccountSelector;
        public List<ManifestItem> ManifestItems;
    }
}
