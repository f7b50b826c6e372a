/*
 * Holds the network destination named when a relay is set up.
 */
namespace BRIVOTEC.Network.Logical.Data
{
    public class RelaySetupData
    {
        public string NetworkDestination;

        public RelaySetupData() : base() { }
    }
}
