/*
 * A stored procedure loaded from the engine on demand. Reading Parameters or GetQueryPlan runs a
 * chain of Lazy values: Codelet needs Procedure, Procedure needs ParseResult, ParseResult needs
 * SQLText, and SQLText queries SYSTEM_PROCEDURES by schema and procedure ID. The stored text is
 * compiled again and its single statement must wrap an IProcedure, which supplies the locks and
 * metadata. Each step runs once, and a Lazy built from a factory caches an exception as well, so a
 * failed load fails again on every later read. The members that have no stored counterpart throw
 * NotSupportedException.
 */
using Common;

using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.Interfaces;
using SOLDATRA.Language.Schemas;
using SOLDATRA.Language.Statements.Schemas;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Parser;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLDATRA.Language.Procedures
{
    internal class VmProcedure : SchemaElement, IProcedure
    {
        private readonly Lazy<string> _sqltext;
        private readonly Lazy<IDataEngineCodelet> _parseresult;
        private readonly Lazy<IDataEngineCodelet> _codelet;
        private readonly Lazy<IProcedure> _procedure;

        private IDataEngineCodelet Codelet => _codelet.Value;
        protected ISQLParserEngineCallback Engine { get; }
        public IEnumerable<ILockRequest> Locks => this.Procedure.Locks;
        public IEnumerable<IParameter> Parameters => this.Codelet.Parameters;
        protected IDataEngineCodelet ParseResult => this._parseresult.Value;
        public IProcedure Procedure => this._procedure.Value;
        public bool Replace => throw new NotSupportedException();
        public IVariable ReturnValue => throw new NotSupportedException();
        public string SQLText => _sqltext.Value;
        public IEnumerable<IStatement> Statements => throw new NotSupportedException();
        public IEnumerable<IVariable> Variables => throw new NotSupportedException();

        public VmProcedure(ISQLParserEngineCallback engine, string name)
            : base(name)
        {
            this.Engine = engine ?? throw new ArgumentNullException("engine");
            this._parseresult = new Lazy<IDataEngineCodelet>(this.ValidateParseResult);
            this._codelet = new Lazy<IDataEngineCodelet>(this.QueryProcedureMetadata);
            this._procedure = new Lazy<IProcedure>(this.ValidateProcedure);
            this._sqltext = new Lazy<string>(this.ValidateSQLText);
        }

        protected bool ShowListing => ClassTrace.IsTraceEnabled(typeof(SQLCompilerListingTraceFlag));

        public byte[] GetByteCode()
        {
            return Codelet.CommandCode;
        }

        public string GetQueryPlan()
        {
            return Codelet.Listing;
        }

        /// <summary>
        /// Needs Schema and ID to be set and the engine to implement IDataEngineAdapter. It takes
        /// the first cell of the first row of the first record set.
        /// </summary>
        private string ValidateSQLText()
        {
            // query engine for underlying SQL text
            string sql = " select SQLText from "
                        + "[SYSTEM_PROCEDURES]"
                        + " where SchemaID = " + this.Schema.ID.ToString()
                        + " and ProcedureID = " + this.ID.ToString();

            // retrieve the results from the engine
            var result = ((IDataEngineAdapter)this.Engine).Execute(sql, null);
            string sqltext = (string)result.RecordSets.First().First()[0];

            return sqltext;
        }

        private IDataEngineCodelet ValidateParseResult()
        {
            // ValidateProcedure then reads SyntaxObject from this result.
            var result = this.Engine.GenerateDynamicCode(null, this.SQLText, new SQLParserOptions { EnableQueryPlan = true , WantObject=true });
            return result;
        }

        /// <summary>
        /// Checks that the compiled text is an AdHocQuery, that its statements yield a
        /// SchemaModificationStatement through TheOneAndOnly, and that the statement's SchemaObject
        /// is an IProcedure. Each failed check throws a SchemaException with E_BAD_SCHEMA.
        /// </summary>
        private IProcedure ValidateProcedure()
        {
            AdHocQuery query = this.ParseResult.SyntaxObject as AdHocQuery
                                    ?? throw new SchemaException(PhysicalSchema.DB_STATUS.E_BAD_SCHEMA, "E2125-18: expected [AdHocQuery].");

            SchemaModificationStatement schemastmt = query.Statements.TheOneAndOnly() as SchemaModificationStatement
                                                    ?? throw new SchemaException(PhysicalSchema.DB_STATUS.E_BAD_SCHEMA, "E2125-19: expected [SchemaModificationStatement].");

            var procedure = schemastmt.SchemaObject as IProcedure
                                ?? throw new SchemaException(PhysicalSchema.DB_STATUS.E_BAD_SCHEMA, "E2125-20: expected [IProcedure].");

            return procedure;
        }

        /// <summary>
        /// Copies the text, plan and parameters from the inner procedure into a new result. Any
        /// failure in the load and compile chain this starts is wrapped in E2125-17 with the cause
        /// as the inner exception.
        /// </summary>
        private IDataEngineCodelet QueryProcedureMetadata()
        {
            var pr = new SQLParserResult();

            try
            {
                pr.SQLText = this.Procedure.SQLText;
                pr.Listing = this.Procedure.GetQueryPlan();
                pr.Parameters = this.Procedure.Parameters;
            }
            catch(Exception ex)
            {
                throw new ApplicationException("E2125-17: procedure " + this.Name.Quote() + " metadata retrieval error.", ex);
            }

            return pr;
        }
    }
}
