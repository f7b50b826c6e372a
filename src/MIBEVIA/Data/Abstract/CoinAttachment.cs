/*
 * Abstract base for coin-related consensus attachments, adding no members.
 */
using MIBEVIA.Serialization;

namespace MIBEVIA.Data.Abstract
{
    public abstract class CoinAttachment : ConsensusAttachment
    {
    }
}
