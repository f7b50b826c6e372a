/*
 * Abstract base for state objects, whose text form is the concrete type's name.
 */
namespace BRIVOTEC.Consensus.Data
{
	using Common;

	using BRIVOTEC.Network;


    using BRIVOTEC.Consensus.Exceptions;

	public abstract class CongregationState
	{
		public override string ToString()
		{
			return GetType().Name;
		}
	}
}
