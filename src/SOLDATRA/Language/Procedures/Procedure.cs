/*
 * The base for compiled procedures. It holds variables, parameters and statements and serves as
 * the resolution context for its own statements, passing table, schema and procedure lookups to
 * the parent context. Statements are validated as they are added and register lock requests. The
 * final lock set and the compiled result are Lazy values computed on first read and cached, so
 * every statement must be added before Locks, GetByteCode or GetQueryPlan is first used.
 */
using Common;

using SOLDATRA.DataTypes;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.Extensions;
using SOLDATRA.Language.Abstract;
using SOLDATRA.Language.Locking;
using SOLDATRA.Language.Schemas;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Statements.Schemas;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Parser;
using SOLDATRA.PhysicalSchema;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLDATRA.Language.Procedures
{
    internal abstract class Procedure : SchemaElement, LogicalSchema.IProcedure, ISQLResolutionContext, ISQLProcedureResolutionContext, IBucketContainer, ISQLContainer
    {
        /// <summary>
        /// The map serves lookup by name, and the list keeps the order in which variables were
        /// added, which defines each stack index.
        /// </summary>
        private readonly Dictionary<string, Variable> _varmap;
        private readonly List<Variable> _varlist;
        private readonly List<IStatement> _statements;
        private readonly Lazy<SQLParserResult> _parseresult;
        /// <summary>
        /// Filled by RegisterLocks while statements are validated, and read once when _locks is
        /// first evaluated.
        /// </summary>
        private readonly List<ILockRequest> _requestedlocks;
        private readonly Lazy<ILockRequest[]> _locks;

        private ISQLResolutionContext _parentnc;

        public IEnumerable<ILockRequest> Locks => this._locks.Value;
        public virtual string QualifiedName => (Schema == null ? "" : Schema.Name + ".") + Name;
        public IQualifiedName ProcedureName { get; }
        public IEnumerable<IParameter> Parameters => this._varmap.Values.OfType<Parameter>();
        public SQLParserResult ParseResult => this._parseresult.Value;
        public bool Replace { get; set; }
        public IVariable ReturnValue { get; private set; }
        public string SQLText { get; set; }
        public IEnumerable<IStatement> Statements => _statements;
        public IEnumerable<IVariable> Variables => _varlist;

        private Procedure(string name) : base(name)
        {
            this._parseresult = new Lazy<SQLParserResult>(this.ValidateParseResult);
            this._varmap = new Dictionary<string, Variable>();
            this._varlist = new List<Variable>();
            this._statements = new List<IStatement>();
            this._requestedlocks = new List<ILockRequest>();
            this._locks = new Lazy<ILockRequest[]>(() => this.ValidateLocks()?.ToArray());
        }

        /// <summary>
        /// $RETVAL is added first, so it always gets stack index 0 and later variables start at 1.
        /// For example, parameters x and y get 1 and 2.
        /// </summary>
        public Procedure(ISQLResolutionContext parent, IQualifiedName procname, int id = -1)
            : this(procname.TableName)
        {
            this._parentnc = parent;
            this.ProcedureName = procname;
            this.ReturnValue = this.AddVariable(new Variable("$RETVAL", DataTypeIdentifier.INT));
        }

        protected bool ShowListing => ClassTrace.IsTraceEnabled(typeof(SQLCompilerListingTraceFlag));
        protected bool ShowLocks => ClassTrace.IsTraceEnabled(typeof(SQLCompilerListingTraceFlag)) || ClassTrace.IsTraceEnabled(typeof(SQLCompilerLockSelectTraceFlag));

        public void AddParameter(Parameter parameter)
        {
            AddVariable(parameter);
        }

        /// <summary>
        /// Validating against this procedure before storing lets a statement see the variables
        /// declared before it and register its locks. A statement whose validation throws is not
        /// added.
        /// </summary>
        public void AddStatement(IStatement argument)
        {
            Statement s = (Statement)argument;

            s.Validate(this);
            _statements.Add(s);
        }

        /// <summary>
        /// A duplicate name throws E2313-08. The stack index is the list count before the add, so
        /// indices run 0, 1, 2 and so on without gaps.
        /// </summary>
        public IVariable AddVariable(Variable argument)
        {
            if (_varmap.ContainsKey(argument.Name))
            {
                throw new ArgumentException("E2313-08: variable " + argument.Name.Quote() + " is already defined.");
            }
            argument.StackIndex = _varlist.Count;

            _varlist.Add(argument);
            _varmap[argument.Name] = argument;
            return argument;
        }

        /// <summary>
        /// An unknown name throws E2542-04 instead of returning null.
        /// </summary>
        public Variable GetVariable(string name)
        {
            if (!_varmap.TryGetValue(name, out Variable variable))
            {
                throw new ObjectNotFoundException("E2542-04: SQL variable " + name.Quote() + " was not found.");
            }
            return variable;
        }

        /// <summary>
        /// Yields every variable first, then only those statements that are Buckets.
        /// </summary>
        IEnumerable<Bucket> IBucketContainer.GetDescendants()
        {
            foreach (var v in Variables)
                yield return (Bucket)v;

            foreach (var s in this.Statements.OfType<Bucket>())
                yield return s;
        }

        /// <summary>
        /// Only swaps the parent context. Later table, schema and lock lookups, including the first
        /// evaluation of Locks, use this parent.
        /// </summary>
        public override void Validate(ISQLResolutionContext nc)
        {
            _parentnc = nc;
        }

        /* ISQLResolutionContext */

        public ITableDefinition GetTable(object tablename)
        {
            return _parentnc.GetTable(tablename);
        }

        public ISchema GetSchema(string schemaname) => _parentnc.GetSchema(schemaname);

        /// <summary>
        /// A null name stands for this procedure itself.
        /// </summary>
        public IProcedure GetProcedure(string procname) => procname is null ? (IProcedure)this : _parentnc.GetProcedure(procname);

        public void RegisterLocks(IEnumerable<ILockRequest> arguments)
        {
            this._requestedlocks.AddRange(arguments);
        }

        /// <summary>
        /// The lock set always starts with a shared database lock, followed by every lock the
        /// statements requested, all validated against the parent context.
        /// </summary>
        private IEnumerable<ILockRequest> ValidateLocks()
        {
            var dblock = new LockSelectStatement();
            dblock.AddEntry(LOCK_TYPE.LockDatabase, LOCK_MODE.LockShared);
            dblock.WithRequests(this._requestedlocks);
            dblock.Validate(this._parentnc);

            return dblock.Entries;
        }

        /// <summary>
        /// Parameter is tested before Variable because a Parameter is also a Variable. Any other
        /// kind of object throws.
        /// </summary>
        public virtual void AddObject(object argument)
        {
            if (argument is IStatement)
            {
                AddStatement((IStatement)argument);
            }
            else
            if (argument is Parameter p)
            {
                AddParameter(p);
            }
            else
            if (argument is Variable v)
            {
                AddVariable(v);
            }
            else throw new ArgumentException();
        }

        public override void GetReparseableString(IRewriteContext writer)
        {
            writer.Append("CREATE PROCEDURE " + QualifiedName);
            writer.AppendLine();

            // Compared by reference, so that a comma and a line break follow every parameter
            // except the last.
            var lastparameter = this.Parameters.LastOrDefault();

            // dump procedure parameters using types
            foreach (var param in this.Parameters)
            {
                writer.Append("   ");
                writer.Write(param);
                writer.Append(" ");
                writer.Append(param.DataType.TypeName);


                if (param.DefaultValue != null)
                {
                    writer.Append(" = ");
                    writer.Write(param.DefaultValue);
                }

                if (param != lastparameter)
                {
                    writer.Append(",");
                    writer.AppendLine();
                }
            }

            writer.Append(" AS");
            writer.AppendLine();
            writer.Append("BEGIN");

            writer.Indent();

            foreach(var statement in this._statements)
            {
                writer.AppendLine();

                // A statement that cannot rewrite itself leaves an inline E4218-14 marker instead
                // of stopping the rewrite.
                if (statement is ISQLRewriteElement element)
                {
                    element.GetReparseableString(writer);
                }
                else
                {
                    writer.Write($"(E4218-14: unable to rewrite [{statement}])");
                }
            }

            writer.Unindent();

            writer.AppendLine();
            writer.Append("END");
        }

        /// <summary>
        /// Both this and GetQueryPlan trigger the one-time compile through ParseResult.
        /// </summary>
        public byte[] GetByteCode()
        {
            return ParseResult.CommandCode;
        }

        public string GetQueryPlan()
        {
            return ParseResult.Listing;
        }

        /// <summary>
        /// Transforms the statements into a parser result and attaches SQLText as it stands at the
        /// first compile.
        /// </summary>
        private SQLParserResult ValidateParseResult()
        {
            var result = new StatementContext(this).Transform();
            result.SQLText = this.SQLText;

            return result;
        }
    }
}
