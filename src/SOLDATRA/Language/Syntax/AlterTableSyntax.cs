/*
 * Reads a schema object number, then a qualified name, and builds a Table flagged ForAlter. It
 * then takes any number of ADD clauses, each holding one or more comma-separated column
 * definitions, and stops at the first token that is not ADD.
 */
using SOLDATRA.PhysicalSchema;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Schemas;
using SOLDATRA.Language.Syntax;
using SOLDATRA.Tokens;
using SOLDATRA.Exceptions;

namespace SOLDATRA.Language.Syntax
{
	/// <summary>
	/// Syntax element for ALTER TABLE operations.
	/// </summary>
	internal class AlterTableSyntax : ISQLSyntax
	{
		public object Parse(ISQLParserContext reader)
		{
			int tablenumber = reader.ParseSchemaObjectNumber();
			Table table;
			var objname = reader.ParseQualifiedName();
			table = new Table(objname, tablenumber)
			{
				ForAlter = true
			};
			for (;;)
			{
				if (reader.Read<ADD>())
				{
					do
					{
						table.AddObject(ColumnDefinitionSyntax.Parse(reader));
					} while (reader.Read<Comma>());
				}
				else break;
			}
			return table;
		}
	}
}
