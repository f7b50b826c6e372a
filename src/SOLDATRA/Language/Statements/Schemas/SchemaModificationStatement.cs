/*
 * Wraps a parsed schema object of open type and dispatches on its runtime type. Validation
 * delegates to the resolution context. Rewriting uses the object's own rewrite when it has one.
 * Emission turns a table, procedure or schema into create operations.
 */
using System;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Constraints;
using SOLDATRA.Exceptions;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Extensions;
using SOLDATRA.Op.Schema;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language.Statements.Schemas
{
  internal sealed class SchemaModificationStatement : Statement
  {
    public object SchemaObject { get; }

    public SchemaModificationStatement(object sobject)
    {
      this.SchemaObject = sobject;
    }

    public override void Validate(ISQLResolutionContext nc)
    {
      base.Validate(nc);
      nc.Validate(this.SchemaObject);
    }

    public override void GetReparseableString(IRewriteContext sb)
    {
      if (this.SchemaObject is ISQLRewriteElement t)
      {
        t.GetReparseableString(sb);
        return;
      }
      base.GetReparseableString(sb);
    }

    public override void Emit(StatementContext context)
    {
      // The checks run in the order table, procedure, schema, so an object implementing more than
      // one of these interfaces is handled by the first match.
      if (this.SchemaObject is ITableDefinition tc)
      {
        context.Emit(new SchemaCreateTable(tc));
        return;
      }
      if (this.SchemaObject is IProcedure pc)
      {
        context.Emit(new SchemaCreateProcedure(pc));
        return;
      }
      if (this.SchemaObject is ISchema oc)
      {
        context.Emit(new SchemaCreateSchema(oc));
        // What the batch creates in the new schema follows it, one entry each, tables first.
        foreach (var t in oc.Tables) { context.Emit(new SchemaCreateTable(t)); }
        foreach (var p in oc.Procedures) { context.Emit(new SchemaCreateProcedure(p)); }
        return;
      }
      // Any other object type fails here, at emission time, rather than during validation.
      throw new NotSupportedException("E4195-06: schema modification [" + context + "] was not supported.");
    }
  }
}
