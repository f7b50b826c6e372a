using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Common.Data;

using Xunit;

namespace Security.Tests.Common
{
    public class DbCommandContextTests
    {
        [Fact]
        public void AddsParametersAndReadsTheRowBack()
        {
            var connection = new EchoConnection();
            var time = new DateTime(2026, 5, 4, 3, 2, 1, DateTimeKind.Utc);
            using (var db = new DbCommandContext(connection, true))
            {
                db.PrepareProcedure("P_Echo");
                db.AddParameter("Name", "it's");
                db.AddParameter("Key", new byte[] { 1, 2, 3 });
                db.AddParameter("Count", 42);
                db.AddParameter("Missing");
                Assert.Equal(DbType.DateTime2, db.AddDateTimeParameter("Time", time).DbType);

                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.Equal("exec P_Echo\n  Name = 'it''s'\n  Key = 0x010203\n  Count = 42\n  Missing = NULL\n  Time = 2026-05-04 03:02:01.0000000",
                    db.ToDebugString());

                using (var reader = db.Command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("it's", reader.ReadString(0));
                    Assert.Equal(new byte[] { 1, 2, 3 }, reader.ReadBinary(1));
                    Assert.Equal(42, reader.ReadInt32(2));
                    Assert.Equal(42L, reader.ReadInt64(2));
                    Assert.Null(reader.ReadString(3));
                    Assert.Null(reader.ReadStream(3));
                    var read = reader.ReadDateTime(4);
                    Assert.Equal(time, read);
                    Assert.Equal(DateTimeKind.Utc, read.Kind);
                }
            }
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void NullNumbersAndTimesThrowUnlessZeroIsAllowed()
        {
            using (var db = new DbCommandContext(new EchoConnection(), true))
            {
                db.PrepareSQL("select @a");
                db.AddParameter("a");
                using (var reader = db.Command.ExecuteReader())
                {
                    reader.Read();
                    Assert.Throws<InvalidCastException>(() => reader.ReadInt32(0));
                    Assert.Throws<InvalidCastException>(() => reader.ReadDateTime(0));
                    Assert.Throws<InvalidCastException>(() => reader.ReadBinary(0, false));
                    Assert.Equal(7, reader.ReadInt32(0, true, 7));
                    Assert.Equal(default(DateTime), reader.ReadDateTime(0, allowzero: true));
                }
            }
        }

        [Fact]
        public void PreparingAgainDropsTheParametersAndKeepsAnOwnedConnectionOpen()
        {
            var connection = new EchoConnection();
            using (var db = new DbCommandContext(connection, false))
            {
                db.PrepareProcedure("P_One");
                db.AddParameter("a", 1);
                db.PrepareSQL("select 1");
                Assert.Equal(CommandType.Text, db.Command.CommandType);
                Assert.Empty(db.Command.Parameters);
            }
            Assert.Equal(ConnectionState.Open, connection.State);
        }

        [Fact]
        public void TheConnectionHandedInAloneIsDisposedWithTheContext()
        {
            // DORLERIACollectionReplicator and the shell's SQL command pass a fresh GetConnection() alone.
            var connection = new EchoConnection();
            using (new DbCommandContext(connection))
            {
                Assert.Equal(ConnectionState.Open, connection.State);
            }
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void DetectsTheProviderAndDropsItFromTheConnectionString()
        {
            var binding = DbConnectionFactory.GetBinding("Provider=mssql;Server=db1;Initial Catalog=cat;User ID=u;Password=secret");
            Assert.Equal("MSSQL", binding.Provider);
            Assert.Equal(typeof(SqlConnection), binding.ConnectionClassType);
            Assert.Equal("Server=db1;Initial Catalog=cat;User ID=u;Password=secret", binding.ConnectionString);
            Assert.Equal("MsSqlSchemaHost(db1/cat)", DbConnectionFactory.GetSchemaHost(binding).ToString());

            Assert.Equal("MSSQL", DbProviderDetector.Detect("Server=db1").Provider);
            Assert.Throws<NotSupportedException>(() => DbProviderDetector.Detect("Provider=Oracle;Server=db1"));
        }

        // A connection whose commands return one row holding their parameter values.
        private class EchoConnection : IDbConnection
        {
            public ConnectionState State { get; private set; }
            public string ConnectionString { get; set; }
            public int ConnectionTimeout => 0;
            public string Database => null;
            public void Open() => State = ConnectionState.Open;
            public void Close() => State = ConnectionState.Closed;
            public void Dispose() => Close();
            public IDbCommand CreateCommand() => new EchoCommand { Connection = this };
            public IDbTransaction BeginTransaction() => throw new NotSupportedException();
            public IDbTransaction BeginTransaction(IsolationLevel il) => throw new NotSupportedException();
            public void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        }

        private class EchoCommand : IDbCommand
        {
            private readonly SqlCommand _holder = new SqlCommand();
            public IDbConnection Connection { get; set; }
            public IDbTransaction Transaction { get; set; }
            public string CommandText { get; set; }
            public int CommandTimeout { get; set; }
            public CommandType CommandType { get; set; }
            public IDataParameterCollection Parameters => _holder.Parameters;
            public UpdateRowSource UpdatedRowSource { get; set; }
            public IDbDataParameter CreateParameter() => new SqlParameter();
            public IDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
            public IDataReader ExecuteReader(CommandBehavior behavior)
            {
                var parameters = Parameters.Cast<IDataParameter>().ToList();
                var table = new DataTable();
                foreach (var p in parameters)
                    table.Columns.Add(p.ParameterName, p.Value is DBNull ? typeof(object) : p.Value.GetType());
                table.Rows.Add(parameters.Select(p => p.Value).ToArray());
                return table.CreateDataReader();
            }
            public int ExecuteNonQuery() => 0;
            public object ExecuteScalar() => null;
            public void Prepare() { }
            public void Cancel() { }
            public void Dispose() { }
        }
    }
}
