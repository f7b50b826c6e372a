/*
 * Two congregation directions. No member is zero, so a default value names neither direction.
 */
namespace BRIVOTEC.Consensus.Data
{
    public enum CongregationDirection
    {
        Left = 1,
        Right = 2
    }
}
