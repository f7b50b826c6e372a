/*
 * Holds the sender secret and minter token bytes for a coin transfer.
 */
namespace MIBEVIA.Data.Coins
{
    public class CoinTransferToken
    {
        public byte[] SenderSecret;
        public byte[] MinterToken;
    }
}
