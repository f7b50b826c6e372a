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

namespace SOLDATRA.LogicalSchema
{
	/// <summary>
	/// Logical schema contract: ISchema.
	/// </summary>
	public interface ISchema : ISQLCatalogElement, ISQLContainer, ISQLResolutionElement
	{
		int ID { get; }
		string Name { get; }
		IEnumerable<ITableDefinition> Tables { get; }
		IEnumerable<IProcedure> Procedures { get; }
	}
}
