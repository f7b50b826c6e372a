/*
 * Finds the operation entry for a consensus key; with createif set, a missing key gets a new empty
 * entry stored, otherwise null returns.
 */
using BRIVOTEC.Consensus.Client.Collection;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;

namespace BRIVOTEC.Consensus.Client
{
	public partial class ContingentClientNode
	{
		private OperationEntry GetOperationEntry(ConsensusKey key, bool createif)
		{
			if( !this._operations.TryGetValue(key, out var result) & createif )
			{
				result = new OperationEntry();
				this._operations.Add(key, result);
			} // if
			return result;
		}
	}
}
