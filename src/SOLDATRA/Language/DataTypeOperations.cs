/*
 * Picks a binary result type: a null left yields right, matching type IDs yield left, and any
 * other pair throws.
 */
using SOLDATRA.LogicalSchema;
using System;

namespace SOLDATRA.Language
{
	internal class DataTypeOperations
	{
		public static IDataType SelectResultType(IDataType left, IDataType right)
		{
			if (left == null)
				return right;
			if (left.TypeID == right.TypeID)
				return left;
			throw new NotImplementedException();
		}
	}
}
