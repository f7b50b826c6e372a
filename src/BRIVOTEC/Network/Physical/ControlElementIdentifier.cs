/*
 * Control element identifiers, with values from 3 to 16 unused, and 18 unused too.
 */
namespace BRIVOTEC.Network.Physical
{
    public enum ControlElementIdentifier
    {
        AdapterData = 0,
        RoutingData = 1,
        RoutingAck = 2,
        RelayMessage = 17,
        DataAck = 19
    }
}
