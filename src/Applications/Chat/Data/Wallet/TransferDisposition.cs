/*
 * States a wallet transfer can have, numbered 0 to 6; Unspecified is the default.
 */
namespace Applications.Chat.Data.Wallet
{
    public enum TransferDisposition
    {
        Unspecified,
        InFlight,
        Reverted,
        Consumed,
        NotFound,
        Received,
        NotConsumed
    }
}
