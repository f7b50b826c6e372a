/*
 * Authentication actions, where zero means unspecified.
 */
namespace BRIVOTEC.Network.Logical.Data
{
    public enum AuthenticationAction
    {
        Unspecified = 0,
        LNA = 1
    }
}
