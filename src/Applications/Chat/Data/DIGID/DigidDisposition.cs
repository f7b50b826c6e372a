/*
 * Four dispositions numbered 0 to 3; Unspecified is zero and so the default.
 */
namespace Applications.Chat.Data.DIGID
{
    public enum DigidDisposition
    {
        Unspecified,
        Unavailable,
        Ready,
        Password
    }
}
