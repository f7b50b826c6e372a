using System;
using System.Collections.Generic;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Language.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op;
using SOLDATRA.Op.Load;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Records;
using SOLDATRA.DataTypes.Abstract;

namespace SOLDATRA.Language.Statements.Abstract
{
	/// <summary>
	/// Logical schema contract: ISubQueryStatement.
	/// </summary>
	internal interface ISubQueryStatement
	{
		bool IsPartOfNestedIteration { get; }
		bool MakePartOfNestedIteration();
		void Emit(StatementContext context);
	}
}
