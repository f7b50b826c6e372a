using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Network;
using DRATAVEL.Security;
using DRATAVEL.SQL;

using Xunit;

namespace Security.Tests.DRATAVEL
{
    /// <summary>
    /// The accessor against a connection that answers each procedure with given record rows (the
    /// record type in column 0, as the scripts answer).
    /// </summary>
    public class DRATAVELDatabaseAccessorTests
    {
        internal class Connection : DbConnection
        {
            public readonly Dictionary<string, DataTable[]> Answers = new Dictionary<string, DataTable[]>();
            public readonly List<string> Calls = new List<string>();
            /// <summary>Answers a procedure from its parameters; null leaves it to Answers.</summary>
            public Func<string, DbParameterCollection, DataTable[]> Answer;
            ConnectionState _state;
            public override string ConnectionString { get; set; }
            public override string Database => "cube";
            public override string DataSource => "memory";
            public override string ServerVersion => "1";
            public override ConnectionState State => _state;
            public override void Open() => _state = ConnectionState.Open;
            public override void Close() => _state = ConnectionState.Closed;
            public override void ChangeDatabase(string name) { }
            protected override DbTransaction BeginDbTransaction(IsolationLevel level) => throw new NotSupportedException();
            protected override DbCommand CreateDbCommand() => new Command(this);
        }

        class Command : DbCommand
        {
            readonly Connection _connection;
            readonly SqlCommand _parameters = new SqlCommand();
            public Command(Connection connection) { _connection = connection; }
            public override string CommandText { get; set; }
            public override int CommandTimeout { get; set; }
            public override CommandType CommandType { get; set; }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get; set; }
            protected override DbConnection DbConnection { get => _connection; set { } }
            protected override DbTransaction DbTransaction { get; set; }
            protected override DbParameterCollection DbParameterCollection => _parameters.Parameters;
            protected override DbParameter CreateDbParameter() => new SqlParameter();
            public override void Cancel() { }
            public override void Prepare() { }
            public override int ExecuteNonQuery() => 0;
            public override object ExecuteScalar() => null;
            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
            {
                _connection.Calls.Add(CommandText + "(" + string.Join(",", Parameters.Cast<DbParameter>().Select(p => p.ParameterName + "=" + p.Value)) + ")");
                var tables = _connection.Answer?.Invoke(CommandText, Parameters);
                if (tables == null && !_connection.Answers.TryGetValue(CommandText, out tables))
                    tables = new[] { new DataTable() };
                return new DataTableReader(tables);
            }
        }

        /// <summary>
        /// One result set: its column names (after the record type) and rows.
        /// </summary>
        internal static DataTable Rows(string columns, params object[][] rows)
        {
            var table = new DataTable();
            var names = ("RecordTypeID," + columns).Split(',');
            for (int i = 0; i < names.Length; i++)
                table.Columns.Add(names[i], rows[0][i] is DBNull ? typeof(byte[]) : rows[0][i].GetType());
            foreach (var r in rows)
                table.Rows.Add(r);
            return table;
        }

        internal class Hub : INotificationManager
        {
            public readonly List<NotificationIndication> Sent = new List<NotificationIndication>();
            public void RegisterReceiver(INotificationReceiver receiver) { }
            public void CloseReceiver(INotificationReceiver receiver) { }
            public void SendNotification(NotificationIndication indication) => Sent.Add(indication);
        }

        [Fact]
        public void ProceduresRunForTheTicketAndTheirRecordsAreRead()
        {
            var db = new Connection();
            var ticket = new AuthorizationTicket { UserName = "alice", SessionIdentifier = "s1", IsAuthenticated = true };
            var hub = new Hub();
            var da = new DRATAVELDatabaseAccessor(() => db, ticket, hub);
            var anchor = new byte[] { 1 };
            var now = DateTime.UtcNow;

            // an attachment and the anchor's subscribers, who are notified
            db.Answers["CUBE_P_Attach"] = new[]
            {
                Rows("ContentKey,InsertTime,UpdateTime,ContentType,ContentIndex,Content,Disposition", new object[] { 1, new byte[] { 2 }, now, now, "text/plain", "0", DBNull.Value, 1 }),
                Rows("UserName", new object[] { 26, "bob" }),
            };
            var result = da.Attach(anchor, new AttachParameters { ContentType = "text/plain", Index = "0" }, null);

            Assert.Equal(AttachDisposition.Inserted, result.Disposition);
            Assert.Equal("bob", hub.Sent.Single().Recipients.Single().UserName);
            Assert.Contains("UserName=alice", db.Calls.Single());

            // an unknown token is anonymous; a known one is the session's ticket
            Assert.False(da.AuthCheck("nope").IsAuthenticated);
            db.Answers["CUBE_P_AuthCheck"] = new[] { Rows("UserName,SessionIdentifier,KeyIdentifier", new object[] { 15, "carol", "s2", "" }) };
            Assert.Equal("carol", da.AuthCheck("t").UserName);
        }

        [Fact]
        public void AnErrorRecordFailsTheCall()
        {
            var db = new Connection();
            db.Answers["CUBE_P_Delete"] = new[] { Rows("ErrorMessage,ErrorCode", new object[] { 16, "E4365-41: content is retained.", 1 }) };
            var da = new DRATAVELDatabaseAccessor(() => db, null, null);

            var error = Assert.Throws<CubeDatabaseException>(() => da.Delete(new DeleteRequest { ContentKey = new byte[] { 3 } }));
            Assert.Contains("retained", error.Message);
        }
    }
}
