/*
 * Yields six instruction types through ITypeSet, always in this fixed order: trace control,
 * statement completion, schema data, raise error, catalog open and warning.
 */
using System;
using System.Collections.Generic;
using Common;

namespace SOLDATRA.Op
{
	internal class InstructionSet: ITypeSet
	{
		public IEnumerable<Type> GetTypes()
		{
			yield return typeof(Statements.TraceControl);
			yield return typeof(Statements.StatementCompleted);
			yield return typeof(Schema.SchemaData);
			yield return typeof(Statements.RaiseError);
			yield return typeof(Catalog.CatalogOpen);
			yield return typeof(Statements.Warning);
		}
	}
}
