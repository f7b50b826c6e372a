/*
 * Abstract state that carries the master list given at construction.
 */
namespace BRIVOTEC.Consensus.Data
{
	abstract class ConsensusStateCompleted : CongregationState
	{
		public MasterList ML { get; }

		public ConsensusStateCompleted(MasterList ml)
		{
			ML = ml;
		}
	}
}
