/*
 * View of a block: its identifier, typed attributes, records and whether it has been persisted.
 */
namespace MIBEVIA.Services;

using System.Collections.Generic;

using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Coins;

public interface IBlockInfo
{
	Block Block { get; }

	byte[] ID { get; }

	IEnumerable<T> GetAttributes<T>();

	IEnumerable<Record> Records { get; }

	bool IsPersisted { get; }
}
