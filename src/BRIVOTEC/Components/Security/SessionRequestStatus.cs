/*
 * Four session request outcomes, numbered 0 to 3; Pass is the default value.
 */
namespace BRIVOTEC.Components.Security
{
    public enum SessionRequestStatus
    {
        Pass,
        Authenticate,
        Wait,
        NoEffect
    }
}
