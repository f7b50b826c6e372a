/*
 * An EXECUTE statement that calls a procedure by name with an argument list and an optional result
 * variable. Validate resolves the procedure and adds its locks to the enclosing procedure. Emit
 * pushes each argument and then the call, followed by a store into the result variable when one is
 * given.
 */
using Common;

using SOLDATRA.Factory;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Op.Execute;
using SOLDATRA.Op.Variables;
using SOLDATRA.PhysicalSchema;

using System.Linq;

namespace SOLDATRA.Language.Procedures
{
    internal class ExecuteStatement : Statement
    {
        public ValueList Arguments { get; set; }

        public string ProcedureName { get; set; }

        public VariableReference Result { get; set; }

        public IProcedure Procedure { get; private set; }

        public ExecuteStatement()
        {
            Arguments = new ValueList();
        }

        /// <summary>
        /// The first argument is preceded by a space and later ones by a comma. For example,
        /// arguments a and b give "EXECUTE p a, b".
        /// </summary>
        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("EXECUTE ");
            sb.Append(ProcedureName);

            if (Arguments.Any())
            {
                string comma = " ";

                foreach (var arg in Arguments)
                {
                    sb.Append(comma);
                    arg.GetReparseableString(sb);
                    comma = ", ";
                }
            }
        }

        public override void Validate(ISQLResolutionContext nc)
        {
            if (Result != null)
            {
                Result.Validate(nc);
            }

            // Reading Locks forces the called procedure's lock set to be computed. The context
            // must be a Procedure, as it is when Procedure.AddStatement validates the statement,
            // so the called procedure's locks join the caller's requested locks.
            this.Procedure = nc.GetProcedure(this.ProcedureName);
            ((Procedure)nc).RegisterLocks(Procedure.Locks);

            foreach (var arg in Arguments)
                arg.Validate(nc);
        }
        public override void Emit(StatementContext context)
        {
            // The arguments are emitted in list order ahead of the call op, which receives their
            // count. For example, two arguments give ExecuteNoResult(name, 2).
            foreach (var arg in Arguments.AsEnumerable())
                context.Emit(arg);

            if (Result == null)
            {
                context.Emit(new ExecuteNoResult(ProcedureName, Arguments.Count));
            }
            else
            {
                context.Emit(new ExecuteWithResult(ProcedureName, Arguments.Count));
                // Stores what the call produced into the result variable.
                context.Emit(new VariableSet(Result.Variable));
            }
        }
    }
}
