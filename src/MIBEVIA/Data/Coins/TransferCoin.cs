/*
 * Wraps a coin as a single byte array for transfer.
 */
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Coins
{
    public class TransferCoin
    {
        public byte[] Coin;
    }
}
