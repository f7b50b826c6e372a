/*
 * Adds a settable synchronized flag to a completed state, and its text appends the master list's
 * sequence.
 */
namespace BRIVOTEC.Consensus.Data
{
	abstract class ConsensusStateWithMasterList : ConsensusStateCompleted
	{
		public bool IsSynchronized
		{
			get;
			set;
		}

		public ConsensusStateWithMasterList(MasterList ml)
		: base(ml)
		{
		}

		public override string ToString()
		{
			return base.ToString() + "(" + ML.Sequence + ")";
		}
	}
}
