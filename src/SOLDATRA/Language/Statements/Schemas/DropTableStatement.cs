/*
 * Drops a table in two phases. Validation resolves the parsed qualified name to a table definition
 * through the resolution context, and emission wraps that definition in a drop operation.
 */
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Extensions;
using SOLDATRA.Op.Schema;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Statements.Schemas
{
  internal class DropTableStatement : Statement
  {
    public IQualifiedName TableName { get; }

    public ITableDefinition Table { get; private set; }

    public DropTableStatement(IQualifiedName name)
    {
      this.TableName = name;
    }

    public override void Validate(ISQLResolutionContext nc)
    {
      base.Validate(nc);
      this.Table = nc.GetTable(this.TableName);
    }

    public override void Emit(StatementContext context)
    {
      // Table is set only by Validate, so Emit relies on validation having run first.
      context.Emit(new SchemaDropTable(Table));
    }
  }
}
