using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using SOLDATRA.Client;

using Xunit;

namespace Security.Tests.SOLDATRA
{
    public class VdbConnectionTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vdb-" + Guid.NewGuid().ToString("N"));

        static VdbConnectionTests() => LibraryDistribution.Initialize();

        public VdbConnectionTests() => Directory.CreateDirectory(_dir);

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        private string ConnectionString => "Provider=VDB;Data Source=" + _dir + ";Initial Catalog=TEST";

        private static List<object[]> Query(VdbConnection connection, string sql, params (string, object)[] parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var (name, value) in parameters)
                {
                    var p = command.CreateParameter();
                    p.ParameterName = name;
                    p.Value = value;
                    command.Parameters.Add(p);
                }
                using (var reader = command.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    return rows;
                }
            }
        }

        [Fact]
        public void Smoke()
        {
            using (var connection = new VdbConnection(ConnectionString))
            {
                connection.Open();
                Query(connection, "CREATE SCHEMA user");
                Query(connection, "CREATE TABLE person (id INT NOT NULL, name VARCHAR(20) NULL, CONSTRAINT pk PRIMARY KEY (id))");
                Query(connection, "INSERT INTO person (id, name) VALUES (1, 'a')");
                var rows = Query(connection, "SELECT id, name FROM person");
                Assert.Equal(new[] { "1|a" }, rows.Select(r => string.Join("|", r)));
            }
        }
    }
}
