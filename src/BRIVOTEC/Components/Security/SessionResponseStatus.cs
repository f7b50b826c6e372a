/*
 * Three session response outcomes, numbered 0 to 2; NoEffect is the default.
 */
namespace BRIVOTEC.Components.Security
{
    public enum SessionResponseStatus
    {
        NoEffect,
        Abort,
        Continue
    }
}
