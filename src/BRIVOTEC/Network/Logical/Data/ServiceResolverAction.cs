/*
 * Revocation aliases Revoke, and both equal 2; Response sits apart at 0x80.
 */
using System.Linq;

namespace BRIVOTEC.Network.Logical.Data
{
    public enum ServiceResolverAction
    {
        Lookup = 0,
        Publication,
        Revoke,
        Revocation = Revoke,
        Response = 0x80,
    }
}
