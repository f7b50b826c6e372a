/*
 * Operations that Bind can carry out, in pairs such as Bind and Unbind or Connect and Disconnect,
 * plus BindRaw.
 */
namespace BRIVOTEC.Network.Logical.Data
{
    public enum BindAction
    {
        Bind = 0,
        Unbind = 1,
        Connect = 2,
        Disconnect = 3,
        Publish = 4,
        Revoke = 5,
        RouteInsert = 6,
        RouteDelete = 7,
        BindRaw = 8
    }
}
