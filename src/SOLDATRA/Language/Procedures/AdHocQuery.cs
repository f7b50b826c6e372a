/*
 * A procedure that holds an ad hoc batch of statements under the fixed name "(adhocquery)". Schema
 * and catalog objects are wrapped in SchemaModificationStatement before being added, and a schema
 * object is also kept as SchemaResult.
 */
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Schemas;
using SOLDATRA.Language.Statements.Schemas;
using SOLDATRA.LogicalSchema;

using System;
using System.Linq;

namespace SOLDATRA.Language.Procedures
{
    internal class AdHocQuery : Procedure
    {
        public ISchema SchemaResult { get; private set; }

        public override string QualifiedName => "(adhocquery)";

        public AdHocQuery(ISQLResolutionContext nc)
            : base(nc, new UnresolvedName("(adhocquery)"), -1)
        {
        }

        /// <summary>
        /// Schema objects are tested first so they get both the ordering rule and SchemaResult.
        /// Other catalog objects are only wrapped. Everything else goes to the base dispatch.
        /// </summary>
        public override void AddObject(object argument)
        {
            // special handling for create schema statements
            if (argument is ISchema isc)
            {
                // The wrapped schema object itself becomes a statement. A schema object is
                // accepted only as the first statement, so a second one also fails with E4218-06.
                if (Statements.Any())
                    throw new InvalidOperationException("E4218-06: CREATE SCHEMA must be the first statement.");

                SchemaResult = isc;
                base.AddObject(new SchemaModificationStatement(argument));
            }
            else
            if (argument is ICatalogSchemaObject)
            {
                base.AddObject(new SchemaModificationStatement(argument));
            }
            else
            {
                base.AddObject(argument);
            }
        }
    }
}
