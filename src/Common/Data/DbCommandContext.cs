using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Common.Data
{
    /// <summary>
    /// One command on a connection: prepares a procedure call or SQL text, collects its
    /// parameters and disposes the command (and, when asked, the connection) at the end.
    /// </summary>
    public class DbCommandContext : IDisposable
    {
        private readonly bool _disposeconnection;
        private bool _disposed;

        public IDbConnection Connection { get; }
        public IDbCommand Command { get; }

        /// <summary>
        /// A closed connection is opened here. Unless disposeconnection is cleared, the connection is
        /// disposed together with the context (callers hand in a connection made for this command).
        /// </summary>
        public DbCommandContext(IDbConnection connection, bool disposeconnection = true)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _disposeconnection = disposeconnection;

            if (Connection.State == ConnectionState.Closed)
                Connection.Open();

            Command = Connection.CreateCommand();
        }

        public override string ToString() => GetType().Name + "(" + Command.CommandText + ")";

        /// <summary>
        /// Sets up a stored procedure call; parameters of an earlier call are dropped.
        /// </summary>
        public void PrepareProcedure(string procname) => Prepare(CommandType.StoredProcedure, procname);

        /// <summary>
        /// Sets up a SQL text command; parameters of an earlier command are dropped.
        /// </summary>
        public void PrepareSQL(string sqltext) => Prepare(CommandType.Text, sqltext);

        private void Prepare(CommandType type, string text)
        {
            Command.CommandType = type;
            Command.CommandText = text;
            Command.Parameters.Clear();
        }

        public IDbDataParameter AddParameter(string name, object value = null) => Command.AddParameter(name, value);

        public IDbDataParameter AddDateTimeParameter(string name, DateTime? value = null) => Command.AddDateTimeParameter(name, value);

        /// <summary>
        /// The command text followed by one line per parameter, for logs.
        /// </summary>
        public string ToDebugString()
        {
            var sb = new StringBuilder();
            sb.Append(Command.CommandType == CommandType.StoredProcedure ? "exec " : null).Append(Command.CommandText);
            foreach (IDataParameter p in Command.Parameters)
                sb.Append("\n  ").Append(p.ParameterName).Append(" = ").Append(FormatValue(p.Value));
            return sb.ToString();
        }

        private static string FormatValue(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "NULL";
                case string s:
                    return "'" + s.Replace("'", "''") + "'";
                case byte[] b:
                    return "0x" + string.Concat(b.Take(32).Select(e => e.ToString("X2"))) + (b.Length > 32 ? $"... ({b.Length} bytes)" : null);
                case DateTime t:
                    return t.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return "[" + value.GetType().Name + "]";
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                Command.Dispose();
                if (_disposeconnection)
                    Connection.Dispose();
            }
        }
    }
}
