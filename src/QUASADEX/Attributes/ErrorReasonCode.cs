/*
 * Error reasons with explicit values; None is zero and so the default.
 */
namespace QUASADEX.Attributes
{
    public enum ErrorReasonCode
    {
        None = 0,
        InvalidSubscriberName = 1
    }
}
