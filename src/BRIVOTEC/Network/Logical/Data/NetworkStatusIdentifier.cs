/*
 * Internal status identifiers, with one value, ServiceResolver, at 0x01.
 */
namespace BRIVOTEC.Network.Logical.Data
{
    enum NetworkStatusIdentifier
    {
        ServiceResolver = 0x01
    }
}
