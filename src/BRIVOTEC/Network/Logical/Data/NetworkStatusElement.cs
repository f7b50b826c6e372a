/*
 * Tagged raw payload of one network status content item, in the form it takes on the wire.
 */
namespace BRIVOTEC.Network.Logical.Data
{
    internal class NetworkStatusElement
    {
        public NetworkStatusIdentifier Tag;
        public byte[] Data;

        public NetworkStatusElement() : base() { }
    }
}
