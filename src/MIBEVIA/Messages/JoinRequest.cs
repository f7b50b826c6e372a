using System.Collections.Generic;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;

namespace MIBEVIA.Messages
{
    /// <summary>
    /// Asks the minter to join the scheme: the first block's key, the manifest items and the account's signatures.
    /// </summary>
    public class JoinRequest : ServiceRequest
    {
        public byte[] First;
        public List<ManifestItem> ManifestItems;
        public List<Signature> Signatures;
    }
}
