/*
 * A locator that points at content by a single network address.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Network;

namespace BRIVOTEC.Storage.Data
{
    public class StorageContentLocator : IContentLocator
    {
        public NetworkAddress Location;
    }
}
