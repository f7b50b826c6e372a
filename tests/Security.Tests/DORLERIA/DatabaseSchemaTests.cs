using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Common.Data;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Content.Streams;
using DORLERIA.Database;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Replication;
using DORLERIA.Replication.Data;
using DORLERIA.Streams.IO;
using SOLDATRA.Client;
using Xunit;

namespace Security.Tests.DORLERIA
{
    /// <summary>
    /// DORLERIA's schema in a fresh catalog of the engine, driven by the database writer, reader
    /// and replication data access with the values DORLERIA passes.
    /// </summary>
    public class DatabaseSchemaTests : IDisposable
    {
        private const string CollectionURI = "quasadex:collection:TESTCOLLECTION";
        private const string RepositoryURI = "https://127.0.0.1:4712/";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dorschema-" + Guid.NewGuid().ToString("N"));
        private readonly DatabaseBinding _binding;

        static DatabaseSchemaTests() => global::Security.Tests.SOLDATRA.LibraryDistribution.Initialize();

        public DatabaseSchemaTests()
        {
            Directory.CreateDirectory(_dir);
            _binding = DbConnectionFactory.GetBinding("Provider=VDB;Data Source=" + _dir + ";Initial Catalog=AONFS4260");
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        private DbCommandContext Open() => new DbCommandContext(_binding.Factory(), true);

        private DbCommandContext Install()
        {
            Assert.True(DORLERIA4260DatabaseInstaller.Install(_binding));
            return Open();
        }

        /// <summary>
        /// A file change with stream content stored in the database's own repository (".").
        /// </summary>
        private Change File(string path, AONDBCacheRepository repository, string text)
        {
            var content = new MemoryStream(text.ToUTF8());
            var key = repository.Put(content);
            var sc = new StaticStreamContent(key, text.Length, "d " + key.ToBase32(), false);
            sc.SetSelectedRepository(repository);
            return ChangeSetFactory.File(path, sc);
        }

        private static ChangeSet Write(DbCommandContext db, params Change[] changes)
        {
            var cset = ChangeSetFactory.CreateChangeSet().WithChangeTimeRightNow().WithAuthor("alice");
            foreach (var c in changes) cset = cset.WithElement(c);
            return new DORLERIADatabaseWriter { UserName = "alice" }.Write(db, CollectionURI, cset);
        }

        private ChangeSet Read(DbCommandContext db, ReadOptions options, AONDBCacheRepository repository)
        {
            return new DORLERIADatabaseReader().WithRepositoryResolver(uri => repository).Read(db, CollectionURI, options);
        }

        [Fact]
        public void EveryScriptOfTheSchemaCompilesWithTheEnginesCompiler()
        {
            var objects = new DORLERIADatabaseSchema().Objects.ToList();
            var tables = objects.Where(o => o.ObjectType == SqlSchemaObjectType.table).ToList();
            var procedures = objects.Where(o => o.ObjectType == SqlSchemaObjectType.procedure).ToList();
            Assert.Equal(11, tables.Count);
            Assert.Equal(22, procedures.Count);

            // The catalog text the engine reads back, with every table and procedure of the schema.
            var text = "CREATE SCHEMA 1 dbo\n"
                + string.Concat(tables.Select((t, i) => $"CREATE TABLE {i + 1} dbo.{t.Name} {t.SQL}\n"))
                + string.Concat(procedures.Select((p, i) => $"CREATE PROCEDURE {i + 1} dbo.{p.Name} {p.SQL}\n"));
            var compiler = new global::SOLDATRA.Parser.SQLCompiler(null);
            compiler.ParseSchema(text);

            foreach (var procedure in compiler.Catalog.Procedures)
            {
                var code = new global::SOLDATRA.CodeGeneration.VirtualMachineCodeGenerator().Generate(procedure);
                Assert.NotEmpty(code.CommandCode);
            }
        }

        [Fact]
        public void TheSchemaInstallsIntoAFreshCatalogAndStaysInstalled()
        {
            var host = new VdbSchemaHost(_binding.ConnectionString);
            var result = new SqlSchemaInstaller(host).Install(new DORLERIADatabaseSchema());
            Assert.Equal(33, result.NumberOfElementsCreated);
            foreach (var o in new DORLERIADatabaseSchema().Objects)
                Assert.True(host.IsSchemaObjectInstalled(o.ObjectType, o.Name), o.Name);

            // A second installer finds every object current.
            var again = new SqlSchemaInstaller(new VdbSchemaHost(_binding.ConnectionString)).Install(new DORLERIADatabaseSchema());
            Assert.Equal(0, again.NumberOfElementsCreated + again.NumberOfElementsUpdated);
        }

        [Fact]
        public void ACollectionIsRegisteredOnceForItsURI()
        {
            using (var db = Install())
            {
                var writer = new DORLERIADatabaseWriter { UserName = "alice" };
                var first = writer.SetupCollection(db, CollectionURI);
                var second = writer.SetupCollection(db, CollectionURI);
                var other = writer.SetupCollection(db, CollectionURI + "2");

                Assert.True(0 < first.ID);
                Assert.Equal(first.ID, second.ID);
                Assert.NotEqual(first.ID, other.ID);
                Assert.NotEqual(RegistrationDisposition.Failed, first.Disposition);
            }
        }

        [Fact]
        public void WrittenChangesAreReadBackAsATreeUnderAnyPath()
        {
            using (var db = Install())
            {
                var repository = new AONDBCacheRepository(_binding.Factory);
                new DORLERIADatabaseWriter { UserName = "alice" }.SetupCollection(db, CollectionURI);

                // "docs.txt" sorts between "docs" and "docs/..." by text, yet follows the directory's items.
                Write(db, ChangeSetFactory.Directory("docs"), File("docs.txt", repository, "root file"));
                Write(db, File("docs/a.txt", repository, "first"));
                var last = Write(db, File("docs/b.txt", repository, "second"));

                var root = Read(db, new ReadOptions(), repository);
                Assert.Equal(new[] { "docs", "docs.txt" }, root.Elements.Select(e => e.Name));
                Assert.Equal(Template.directory, root.ExtractChange("docs").Kind);
                Assert.Equal(new[] { "a.txt", "b.txt" }, root.ExtractChange("docs").Elements.Select(e => e.Name));

                // Under a path the items are named from it; the directory kept its incarnation.
                var docs = Read(db, new ReadOptions(new[] { "docs" }), repository);
                Assert.Equal(new[] { "a.txt", "b.txt" }, docs.Elements.Select(e => e.Name));

                // The file itself, as a file system opens it: through the traversal of its path.
                var file = Read(db, new ReadOptions(new[] { "docs", "b.txt" }) { IncludeSelf = true, MaximumDepth = 0 }, repository)
                    .Elements.Single();
                Assert.Equal("b.txt", file.Name);
                Assert.Equal(last.ExtractChange("docs/b.txt").ChangeTime, file.ChangeTime);
                var content = Assert.IsAssignableFrom<IStreamContent>(file.Content);
                Assert.Equal("second", new StreamReader(repository.Get(content.OriginalDigest)).ReadToEnd());
                Assert.Equal(6, content.FileSize);

                // A deleted file is gone from the tree, and from the traversal.
                Write(db, ChangeSetFactory.Delete("docs/a.txt"));
                Assert.Equal(new[] { "b.txt" }, Read(db, new ReadOptions(new[] { "docs" }), repository).Elements.Select(e => e.Name));
                Assert.Empty(Read(db, new ReadOptions(new[] { "docs", "a.txt" }) { IncludeSelf = true }, repository).Elements);
            }
        }

        [Fact]
        public void ReplicationRecordsFollowTheStreamsWrittenAndTheReports()
        {
            using (var db = Install())
            {
                var repository = new AONDBCacheRepository(_binding.Factory);
                var writer = new DORLERIADatabaseWriter { UserName = "alice" };
                var collection = writer.SetupCollection(db, CollectionURI);
                var cset = Write(db, File("a.txt", repository, "first"));
                // The change-set's own stream, as the namespace registers it after the write.
                writer.RegisterContent(db, new byte[32], "d CHANGESET", collection.ID, ".", 10, (int)cset.UserContext, 1);

                DORLERIAReplicationDA.SetupReplication(db, CollectionURI, RepositoryURI, new byte[] { 1, 2, 3 });
                var status = DORLERIAReplicationDA.QueryReplicationStatus(db, CollectionURI, RepositoryURI).Single();
                Assert.Equal(CollectionURI, status.CollectionURI);
                Assert.Equal(RepositoryURI, status.Publications.Single().RepositoryURI);
                Assert.Equal(default(DateTime), status.Publications.Single().LastReplicatedRTS);
                Assert.Equal(new[] { RepositoryURI }, Read(db, new ReadOptions(), repository).BindingSource as IEnumerable<string>);

                // Both streams are pending, in the order written, with their change-set.
                var pending = DORLERIAReplicationDA.Pull(db, CollectionURI, RepositoryURI, false, 20).ToList();
                Assert.Equal(new[] { 0, 1 }, pending.Select(s => s.ContentClass));
                Assert.Equal("d CHANGESET", pending[1].Source);
                Assert.Equal(cset.ID, pending[0].ChangeSetIdentifier);
                Assert.Equal("alice", pending[0].Author);
                Assert.Single(DORLERIAReplicationDA.Pull(db, CollectionURI, RepositoryURI, false, 1));

                // What was reported replicated is not pending any more, until a retransmission.
                DORLERIAReplicationDA.ReportReplicationStatus(db, CollectionURI, RepositoryURI, rtssubmitted: pending[1].ReplicationTimestamp);
                Assert.Empty(DORLERIAReplicationDA.Pull(db, CollectionURI, RepositoryURI, false, 20));
                Assert.Equal(pending[1].ReplicationTimestamp,
                    DORLERIAReplicationDA.QueryReplicationStatus(db, CollectionURI, RepositoryURI).Single().Publications.Single().LastReplicatedRTS);
                db.PrepareProcedure("DORLERIA_P_ReplicationControl");
                db.AddParameter("CollectionURI", CollectionURI);
                db.AddParameter("Action", "retransmit");
                db.Command.ExecuteNonQuery();
                Assert.Equal(2, DORLERIAReplicationDA.Pull(db, CollectionURI, RepositoryURI, false, 20).Count());

                // A change-set is known by its key, as a pull from the repository looks it up.
                var key = DORLERIADatabaseComputations.ComputeChangeSetKey(CollectionURI, "alice", cset);
                Assert.Equal(cset.ID, DORLERIAReplicationDA.GetChangeSetStatus(db, CollectionURI, key).ChangeSetIdentifier);
                Assert.Null(DORLERIAReplicationDA.GetChangeSetStatus(db, CollectionURI, new byte[32]));
            }
        }

        [Fact]
        public void StreamBindingsRecordEachUploadResult()
        {
            using (var db = Install())
            {
                var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
                DORLERIAReplicationDA.ReportResult(db, new ReplicationResult
                {
                    RepositoryURI = RepositoryURI,
                    UploadResults = new List<RepositoryUploadResult> { new RepositoryUploadResult { StreamKey = key, Error = new IOException("E1: refused\nby host") } }
                });
                DORLERIAReplicationDA.ReportResult(db, new ReplicationResult
                {
                    RepositoryURI = RepositoryURI,
                    UploadResults = new List<RepositoryUploadResult> { new RepositoryUploadResult { StreamKey = key, Success = true } }
                });

                db.PrepareSQL("SELECT ReplicationStatus, ErrorMessage FROM DORLERIA_STREAM_BINDING");
                using (var reader = db.Command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(0, reader.GetInt32(0));
                    Assert.True(reader.IsDBNull(1));
                    Assert.False(reader.Read());
                }
            }
        }

        [Fact]
        public void AnActionAProcedureDoesNotKnowIsRefused()
        {
            using (var db = Install())
            {
                db.PrepareProcedure("DORLERIA_P_ReplicationControl");
                db.AddParameter("CollectionURI", CollectionURI);
                db.AddParameter("Action", "resend-all");
                // The procedure raises its error; the engine sends the status, not the text.
                var ex = Assert.Throws<global::SOLDATRA.Exceptions.RaiseErrorException>(() => db.Command.ExecuteNonQuery());
                Assert.Contains("E_RAISERROR", ex.Message);
            }
        }
    }
}
