using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SOLDATRA.Diagnostics;
using SOLDATRA.Extensions;
using SOLDATRA.Interfaces;
using SOLDATRA.Interop;
using SOLDATRA.Parser;

namespace SOLDATRA.Client
{
    /// <summary>
    /// ADO.NET command on a VDB connection. Text is compiled with the parameter values into code
    /// that the engine runs; a stored procedure is called through an EXECUTE of its name with the
    /// parameters as arguments, bound by name to the parameters the procedure declares. The compiled
    /// code is kept until the text, the type or a parameter changes.
    /// </summary>
    internal class VdbCommand : IDbCommand
    {
        private readonly VdbParameterCollection _parameters;
        private string _text;
        private CommandType _type = CommandType.Text;
        private IDataEngineCodelet _prepared;

        public VdbCommand(VdbConnection connection)
        {
            Connection = connection;
            _parameters = new VdbParameterCollection(this);
        }

        public IDbConnection Connection { get; set; }

        public IDbTransaction Transaction { get; set; }

        public string CommandText { get => _text; set { _text = value; _prepared = null; } }

        public int CommandTimeout { get; set; }

        public CommandType CommandType { get => _type; set { _type = value; _prepared = null; } }

        public IDataParameterCollection Parameters => _parameters;

        public UpdateRowSource UpdatedRowSource { get; set; }

        private VdbConnection VdbConnection => (VdbConnection)Connection;

        internal void NotifyParameterValueChanged()
        {
            _prepared = null;
        }

        public void Cancel()
        {
            throw new NotSupportedException("E4460-20: VDB commands cannot be cancelled.");
        }

        public IDbDataParameter CreateParameter() => new VdbParameter();

        public void Prepare()
        {
            _prepared = _prepared ?? Compile();
        }

        public IDataReader ExecuteReader() => new VdbDataReader(Execute());

        public IDataReader ExecuteReader(CommandBehavior behavior) => ExecuteReader();

        /// <summary>
        /// The number of records the statements sent back.
        /// </summary>
        public int ExecuteNonQuery()
        {
            var result = Execute();
            return result.RecordSets?.Sum(r => r.Count) ?? 0;
        }

        /// <summary>
        /// The first field of the first record, or null when there is none.
        /// </summary>
        public object ExecuteScalar()
        {
            var result = Execute();
            var first = result.RecordSets?.FirstOrDefault(r => 0 < r.Count);
            return first?[0][0];
        }

        public void Dispose()
        {
            _prepared = null;
        }

        private IDataEngineCodelet Compile()
        {
            var adapter = VdbConnection.Statement;
            var infos = _parameters.Cast<VdbParameter>()
                .Select(p => InstructionFactory.CreateParameterInfo(p.ParameterName, p.Value))
                .ToList();

            string sql;
            switch (CommandType)
            {
                case CommandType.Text:
                    sql = CommandText;
                    break;
                case CommandType.StoredProcedure:
                    sql = "EXECUTE " + CommandText + " " + string.Join(", ", GetArguments(infos.Select(i => i.Name.StartsWith("@") ? i.Name : "@" + i.Name).ToList()));
                    break;
                default:
                    throw new NotSupportedException("E4460-21: command type " + CommandType + " was not supported.");
            }
            return adapter.GenerateDynamicCode(infos, sql, SQLParserOptions.None);
        }

        /// <summary>
        /// The arguments in the order the procedure declares its parameters: NULL for one not given
        /// before the last one given, none after it (their defaults apply); a given parameter the
        /// procedure does not declare is not passed. In the order added where the catalog does not
        /// hold the procedure.
        /// </summary>
        private IEnumerable<string> GetArguments(List<string> names)
        {
            var procedure = VdbConnection.Statement.Parser.Catalog?.Procedures.FirstOrDefault(p => p.MatchName(CommandText));
            if (procedure == null)
                return names;

            string Given(string declared) => names.FirstOrDefault(n => string.Equals(n, declared, StringComparison.OrdinalIgnoreCase));
            var parameters = procedure.Parameters.Select(p => p.Name).ToList();
            int last = parameters.FindLastIndex(p => Given(p) != null);
            return parameters.Take(last + 1).Select(p => Given(p) ?? "NULL");
        }

        private IDataEngineResult Execute()
        {
            var report = new VdbCallReport(CommandType, CommandText);
            Exception error = null;
            try
            {
                Prepare();
                var result = VdbConnection.Statement.Execute(_prepared, new EngineExecuteOptions());
                if (result.Error != null) throw result.Error;
                return result;
            }
            catch (Exception ex)
            {
                error = ex;
                throw;
            }
            finally
            {
                report.Completed(error);
                VdbConnection.ReportCall(report);
            }
        }
    }
}
