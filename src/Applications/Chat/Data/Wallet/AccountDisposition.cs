/*
 * States of a wallet account, numbered 0 to 6 in order; Unspecified is the default.
 */
namespace Applications.Chat.Data.Wallet
{
    public enum AccountDisposition
    {
        Unspecified,
        NotExisting,
        Loading,
        Active,
        Terminated,
        Unavailable,
        Failed
    }
}
