/*
 * Carries an array of consensus keys and no other data.
 */
namespace BRIVOTEC.Consensus.Data
{
    public class RefreshData
    {
        public ConsensusKey[] Keys;
    }
}
