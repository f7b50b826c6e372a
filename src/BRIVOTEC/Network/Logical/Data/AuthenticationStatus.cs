/*
 * Authentication status, where zero means unspecified and one means accepted.
 */
namespace BRIVOTEC.Network.Logical.Data
{
    public enum AuthenticationStatus
    {
        Unspecified = 0,
        Accepted = 1
    }
}
