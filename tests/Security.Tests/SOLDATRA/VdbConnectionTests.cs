using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using global::Security.P4363;
using SOLDATRA.BlockDevices;
using SOLDATRA.Client;
using SOLDATRA.Exceptions;
using SOLDATRA.PhysicalSchema;

using Xunit;

namespace Security.Tests.SOLDATRA
{
    /// <summary>
    /// SQL run through VdbConnection and VdbCommand, as DORLERIA runs it, on the native cursor
    /// library that the engine's installer builds from its stand-in (stubs/libdb).
    /// </summary>
    public class VdbConnectionTests : IDisposable
    {
        private const string Schema =
            "CREATE SCHEMA user\n" +
            "GO\n" +
            "CREATE TABLE person (id INT NOT NULL IDENTITY, name VARCHAR(20) NOT NULL, city VARCHAR(20) NULL, " +
            "CONSTRAINT pk PRIMARY KEY (id), CONSTRAINT uq UNIQUE (name))\n" +
            "GO\n" +
            "CREATE TABLE note (id INT NOT NULL, person INT NOT NULL, body VARCHAR(100) NULL, CONSTRAINT pk PRIMARY KEY (id))\n";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vdb-" + Guid.NewGuid().ToString("N"));

        public VdbConnectionTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        private string InDirectory => "Provider=VDB;Data Source=" + _dir + ";Initial Catalog=TEST";

        private string InContainer => "Provider=VDB;Data Source=" + Path.Combine(_dir, "catalog.dat") + ";BlockDeviceDriver=cs:;Initial Catalog=TEST";

        private static VdbConnection Open(string connectionstring, bool create = true)
        {
            var connection = new VdbConnection(connectionstring);
            connection.Open();
            if (create)
            {
                foreach (var batch in Schema.Split(new[] { "GO\n" }, StringSplitOptions.RemoveEmptyEntries))
                    Run(connection, batch);
                Run(connection, "INSERT INTO person (name, city) VALUES ('ann', 'Oslo')");
                Run(connection, "INSERT INTO person (name, city) VALUES ('bob', 'Rome')");
                Run(connection, "INSERT INTO person (name, city) VALUES ('cid', 'Oslo')");
                Run(connection, "INSERT INTO note (id, person, body) VALUES (1, 1, 'a1')");
                Run(connection, "INSERT INTO note (id, person, body) VALUES (2, 1, 'a2')");
                Run(connection, "INSERT INTO note (id, person, body) VALUES (3, 2, 'b1')");
            }
            return connection;
        }

        private static IDbCommand Command(VdbConnection connection, string sql, params (string, object)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
            {
                var p = command.CreateParameter();
                p.ParameterName = name;
                p.Value = value;
                command.Parameters.Add(p);
            }
            return command;
        }

        private static void Run(VdbConnection connection, string sql, params (string, object)[] parameters)
        {
            using (var command = Command(connection, sql, parameters)) command.ExecuteNonQuery();
        }

        /// <summary>
        /// The rows of every record set, each as its fields joined by "|".
        /// </summary>
        private static string[] Rows(IDbCommand command)
        {
            using (command)
            using (var reader = command.ExecuteReader())
            {
                var rows = new List<string>();
                do
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(string.Join("|", row.Select(v => v is DBNull || v == null ? "NULL" : v.ToString())));
                    }
                }
                while (reader.NextResult());
                return rows.ToArray();
            }
        }

        private static string[] Rows(VdbConnection connection, string sql, params (string, object)[] parameters)
            => Rows(Command(connection, sql, parameters));

        [Fact]
        public void TablesAreCreatedFilledAndSelectedWithWhere()
        {
            using (var connection = Open(InDirectory))
            {
                Assert.Equal(new[] { "1|ann|Oslo", "2|bob|Rome", "3|cid|Oslo" }, Rows(connection, "SELECT id, name, city FROM person"));
                Assert.Equal(new[] { "bob" }, Rows(connection, "SELECT name FROM person WHERE id = @id", ("@id", 2)));
                Assert.Equal(new[] { "3" }, Rows(connection, "SELECT id FROM person WHERE name = @name", ("@name", "cid")));
                Assert.Equal(new[] { "ann", "cid" }, Rows(connection, "SELECT name FROM person WHERE city = 'Oslo' AND id > 0"));
            }
        }

        [Fact]
        public void IsNotNullSelectsTheRowsWithAValue()
        {
            using (var connection = Open(InDirectory))
            {
                Run(connection, "INSERT INTO person (name, city) VALUES ('dan', NULL)");
                Assert.Equal(new[] { "ann", "bob", "cid" }, Rows(connection, "SELECT name FROM person WHERE city IS NOT NULL"));
            }
        }

        [Fact]
        public void JoinGroupByOrderByAndTopSelectTheirRows()
        {
            using (var connection = Open(InDirectory))
            {
                Assert.Equal(new[] { "ann|a1", "ann|a2", "bob|b1" },
                    Rows(connection, "SELECT p.name, n.body FROM note n JOIN person p ON p.id = n.person ORDER BY n.id"));
                Assert.Equal(new[] { "Oslo|2", "Rome|1" }, Rows(connection, "SELECT city, COUNT(*) FROM person GROUP BY city ORDER BY city"));
                Assert.Equal(new[] { "cid", "bob" }, Rows(connection, "SELECT TOP 2 name FROM person ORDER BY name DESC"));
            }
        }

        [Fact]
        public void UpdateAndDeleteKeepEveryIndex()
        {
            using (var connection = Open(InDirectory))
            {
                Run(connection, "UPDATE person SET name = 'dan' WHERE id = 2");
                Assert.Empty(Rows(connection, "SELECT id FROM person WHERE name = 'bob'"));
                Assert.Equal(new[] { "2" }, Rows(connection, "SELECT id FROM person WHERE name = 'dan'"));

                Run(connection, "DELETE note WHERE person = 1");
                Run(connection, "DELETE person WHERE name = 'ann'");
                Assert.Empty(Rows(connection, "SELECT id FROM person WHERE name = 'ann'"));
                Assert.Equal(new[] { "2|dan", "3|cid" }, Rows(connection, "SELECT id, name FROM person"));
                Assert.Equal(new[] { "3" }, Rows(connection, "SELECT id FROM note"));
                // the identity goes on after the highest value given
                Run(connection, "INSERT INTO person (name) VALUES ('eve')");
                Assert.Equal(new[] { "4" }, Rows(connection, "SELECT id FROM person WHERE name = 'eve'"));
            }
        }

        [Fact]
        public void AProcedureRunsWithItsParametersAndReturnsItsValue()
        {
            using (var connection = Open(InDirectory))
            {
                Run(connection, "CREATE PROCEDURE notes_of @person INT, @prefix VARCHAR(10) = 'note ' AS BEGIN " +
                    "DECLARE @count INT SELECT @prefix + body FROM note WHERE person = @person ORDER BY id " +
                    "SET @count = 0 WHILE @count < @person SET @count = @count + 1 RETURN @count * 10 END");

                var command = Command(connection, "notes_of", ("@person", 1));
                command.CommandType = CommandType.StoredProcedure;
                Assert.Equal(new[] { "note a1", "note a2" }, Rows(command));

                Assert.Equal(new[] { "x b1", "20|20" }, Rows(connection,
                    "DECLARE @r INT EXECUTE @r = notes_of 2, 'x ' SELECT @r, CONVERT(VARCHAR(10), @r) FROM person WHERE id = 1"));

                Run(connection, "ALTER PROCEDURE notes_of @person INT AS BEGIN RETURN @person + 1 END");
                Assert.Equal(new[] { "8" }, Rows(connection, "DECLARE @r INT EXECUTE @r = notes_of 7 SELECT @r"));
            }
        }

        [Fact]
        public void AWhileWithASubqueryInItsConditionLoopsUntilTheConditionFails()
        {
            using (var connection = Open(InDirectory))
            {
                Assert.Equal(new[] { "3" }, Rows(connection,
                    "DECLARE @n INT SET @n = 0 WHILE EXISTS (SELECT id FROM note WHERE id > @n) SET @n = @n + 1 SELECT @n"));
            }
        }

        [Fact]
        public void AVariableWithAnUnderscoreAndABlockCommentWithAQuoteAndDashesAreRead()
        {
            using (var connection = Open(InDirectory))
            {
                Assert.Equal(new[] { "2" }, Rows(connection, "DECLARE @my_n INT /* it's -- n */ SET @my_n = 2 SELECT @my_n"));
            }
        }

        [Fact]
        public void AProcedureThatExecutesAnotherIsReadBackFromTheCatalog()
        {
            using (var connection = Open(InDirectory))
            {
                Run(connection, "CREATE PROCEDURE name_of @id INT AS BEGIN SELECT name FROM person WHERE id = @id END");
                Run(connection, "CREATE PROCEDURE names_of @id INT AS BEGIN EXECUTE name_of @id EXECUTE name_of 3 END");
                // the callee changed after its caller comes before it in the catalog's text all the same
                Run(connection, "ALTER PROCEDURE name_of @id INT AS BEGIN SELECT name + '!' FROM person WHERE id = @id END");
            }
            ConnectionPool.Instance.Clear();
            using (var connection = Open(InDirectory, create: false))
            {
                var command = Command(connection, "names_of", ("@id", 1));
                command.CommandType = CommandType.StoredProcedure;
                Assert.Equal(new[] { "ann!", "cid!" }, Rows(command));
            }
        }

        [Fact]
        public void APayloadLongerThanAnInstructionHoldsTravelsWhole()
        {
            // a procedure whose text and code, and a value, each longer than one instruction's
            // length field holds: they go in parts, which the library and the reader join
            var body = string.Join(" ", Enumerable.Range(0, 400).Select(k => "IF @id = " + k + " SET @n = @n + " + k));
            var value = Enumerable.Range(0, 40000).Select(k => (byte)(k % 251)).ToArray();
            using (var connection = Open(InDirectory))
            {
                Run(connection, "CREATE TABLE blob (id INT NOT NULL, body IMAGE NULL, CONSTRAINT pk PRIMARY KEY (id))");
                Run(connection, "CREATE PROCEDURE put @id INT, @body IMAGE AS BEGIN DECLARE @n INT SET @n = 0 " + body +
                    " INSERT INTO blob (id, body) VALUES (@id, @body) RETURN @n END");
                Assert.Equal(new[] { "7" }, Rows(connection, "DECLARE @r INT EXECUTE @r = put 7, @body SELECT @r", ("@body", value)));
            }
            ConnectionPool.Instance.Clear();
            using (var connection = Open(InDirectory, create: false))
            {
                Assert.Equal(new[] { "399" }, Rows(connection, "DECLARE @r INT EXECUTE @r = put 399, NULL SELECT @r"));
                using (var command = Command(connection, "SELECT body FROM blob WHERE id = 7"))
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(value, (byte[])reader.GetValue(0));
                }
            }
        }

        [Fact]
        public void ABranchOverMoreThanHalfTheLengthFieldLandsOnItsTarget()
        {
            // the IF's branch past its body goes forward over more code than a signed length field holds
            var body = string.Join(" ", Enumerable.Range(0, 500).Select(k => "SET @n = @n + 1"));
            using (var connection = Open(InDirectory))
            {
                Run(connection, "CREATE PROCEDURE count_to @id INT AS BEGIN DECLARE @n INT SET @n = 0 IF @id = 1 BEGIN " + body + " END RETURN @n END");
                Assert.Equal(new[] { "500" }, Rows(connection, "DECLARE @r INT EXECUTE @r = count_to 1 SELECT @r"));
                Assert.Equal(new[] { "0" }, Rows(connection, "DECLARE @r INT EXECUTE @r = count_to 2 SELECT @r"));
            }
        }

        [Fact]
        public void AConnectionRefusedForAMissingCredentialIsMadeOnceItIsThere()
        {
            var keyid = "CP-" + Guid.NewGuid().ToString("N").ToUpper();
            var parameters = new ConnectionParameters { DirectoryPath = _dir, InitialCatalog = "TEST", SecurityMethod = "password", SecurityKeyIdentifier = keyid };
            var service = ProtectionManager.Instance.GetService("password");
            Assert.Throws<ArgumentException>(() => ConnectionPool.Instance.GetAdapter(parameters));
            var credential = new PasswordCredential { KeyIdentifier = keyid, Password = "right" };
            service.AddCredential(credential);
            try
            {
                Assert.NotNull(ConnectionPool.Instance.GetAdapter(parameters));
            }
            finally
            {
                ConnectionPool.Instance.Clear();
                service.RemoveCredential(credential);
            }
        }

        [Fact]
        public void AnOpenOnAMissingFolderFails()
        {
            using (var connection = new VdbConnection("Provider=VDB;Data Source=" + Path.Combine(_dir, "missing") + ";Initial Catalog=TEST"))
            {
                var ex = Assert.Throws<DirectoryNotFoundException>(() => connection.Open());
                Assert.StartsWith("E4630-16", ex.Message);
            }
        }

        [Fact]
        public void ARolledBackTransactionLeavesNoChange()
        {
            using (var connection = Open(InDirectory))
            {
                using (var transaction = connection.BeginTransaction())
                {
                    Run(connection, "INSERT INTO note (id, person, body) VALUES (9, 3, 'c1')");
                    Run(connection, "DELETE person WHERE id = 1");
                    Assert.Equal(new[] { "2", "3" }, Rows(connection, "SELECT id FROM person"));
                    transaction.Rollback();
                }
                Assert.Equal(new[] { "1", "2", "3" }, Rows(connection, "SELECT id FROM person"));
                Assert.Empty(Rows(connection, "SELECT id FROM note WHERE id = 9"));

                Run(connection, "BEGIN TRANSACTION INSERT INTO note (id, person, body) VALUES (9, 3, 'c1') COMMIT");
                Assert.Equal(new[] { "9" }, Rows(connection, "SELECT id FROM note WHERE id = 9"));
            }
        }

        [Fact]
        public void ARaisedErrorReachesTheCallerAndUndoesTheBatch()
        {
            using (var connection = Open(InDirectory))
            {
                var ex = Assert.Throws<RaiseErrorException>(() =>
                    Run(connection, "INSERT INTO note (id, person, body) VALUES (9, 3, 'c1') RAISERROR('E4265-22: stop here.', 16, 1)"));
                Assert.Equal(DB_STATUS.E_RAISERROR, ex.Status);
                Assert.EndsWith("(E_RAISERROR): E4265-22: stop here.", ex.Message);
                Assert.Empty(Rows(connection, "SELECT id FROM note WHERE id = 9"));
            }
        }

        [Fact]
        public void AWrongStatementIsRefusedWithTheEnginesError()
        {
            using (var connection = Open(InDirectory))
            {
                var ex = Assert.Throws<RaiseErrorException>(() => Run(connection, "INSERT INTO person (name) VALUES ('ann')"));
                Assert.Equal(DB_STATUS.E_OBJECT_EXISTS, ex.Status);
                Assert.Equal(new[] { "1", "2", "3" }, Rows(connection, "SELECT id FROM person"));
            }
        }

        [Fact]
        public void StatementsRunAtTheSameTimeOnSeparateHandles()
        {
            using (var connection = Open(InDirectory))
            {
                System.Threading.Tasks.Parallel.For(0, 8, k =>
                {
                    for (int n = 0; n < 10; n++)
                        Run(connection, "INSERT INTO note (id, person, body) VALUES (@id, @person, 'x')", ("@id", 100 + k * 10 + n), ("@person", k));
                });
                Assert.Equal(new[] { "83" }, Rows(connection, "SELECT COUNT(*) FROM note"));
            }
        }

        [Fact]
        public void AFloatParameterIsSelected()
        {
            using (var connection = Open(InDirectory))
            {
                Assert.Equal(new[] { "2.5" }, Rows(connection, "SELECT @limit", ("@limit", 2.5)));
            }
        }

        [Fact]
        public void AParameterPutInPlaceOfAnotherIsFoundByItsOwnName()
        {
            var parameters = Command(new VdbConnection(InDirectory), "SELECT @id", ("@old", 1)).Parameters;
            var p = new VdbParameter("@id");
            parameters[0] = p;
            Assert.True(parameters.Contains("@id"));
            Assert.Same(p, parameters["@id"]);
            Assert.False(parameters.Contains("@old"));
            Assert.Equal(-1, parameters.IndexOf("@old"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheDataIsFoundAgainAfterAReopen(bool container)
        {
            var connectionstring = container ? InContainer : InDirectory;
            using (var connection = Open(connectionstring))
            {
                Run(connection, "DELETE note WHERE id = 2");
                for (int n = 0; n < 40; n++)
                    Run(connection, "UPDATE person SET city = @city WHERE id = 3", ("@city", "c" + n));
            }
            Assert.Equal(container, File.Exists(Path.Combine(_dir, "catalog.dat")));
            Assert.Equal(!container, File.Exists(Path.Combine(_dir, "TEST.vdb")));

            // Disposing the pooled adapters unmounts the catalog, so it is read again from its
            // store: the first time from the changes, which it then writes anew as what it holds,
            // the second time from that.
            for (int reopen = 0; reopen < 2; reopen++)
            {
                ConnectionPool.Instance.Clear();
                using (var connection = Open(connectionstring, create: false))
                {
                    if (reopen == 0) Run(connection, "INSERT INTO person (name) VALUES ('dan')");
                    Assert.Equal(new[] { "1|ann|Oslo", "2|bob|Rome", "3|cid|c39", "4|dan|NULL" }, Rows(connection, "SELECT id, name, city FROM person"));
                    Assert.Equal(new[] { "1", "3" }, Rows(connection, "SELECT id FROM note"));
                }
            }
        }
    }
}
