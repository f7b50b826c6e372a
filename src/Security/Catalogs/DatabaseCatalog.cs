/*
 * Keeps catalog key records in SQL Server through the stored procedures KEYSTORE_READ,
 * KEYSTORE_WRITE and KEYSTORE_DELETE, with every call scoped by the catalog label. Update and
 * Delete change only the in-memory _pending map, marking entries with an update or delete state.
 * Commit later sends each modified entry to the database on one connection, and marks the entries
 * loaded once all writes have returned the expected row counts. Read fetches every row for the
 * label, refreshes _pending for unmodified entries and parses the rows into records. All changes
 * to _pending are made under _syncroot.
 */
namespace Security.Catalogs
{
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Common;
using Common.Data;
using global::Serialization.BER;
using Security.Serialization;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Catalogs;
using Security.Interfaces.KeyStores;
using Security.Diagnostics;
using Security.Catalogs.Abstract;

internal abstract class DatabaseCatalog : Catalog
{
    protected DatabaseCatalog()
    {
    }

    /// <summary>
    /// SQL tracing is controlled by the KeyCatalogDatabaseTraceFlag class trace, which is checked
    /// on each access.
    /// </summary>
    protected bool ShowSQL { get { return ClassTrace.IsTraceEnabled(typeof(KeyCatalogDatabaseTraceFlag)); } }
}

internal class SqlDatabaseCatalog: DatabaseCatalog
{
    /// <summary>
    /// Built with a connection string, each operation opens its own SqlConnection; see
    /// GetConnection.
    /// </summary>
    public SqlDatabaseCatalog(string cs, string label)
    {
        _cs = cs;
        _label = label;
    }

    /// <summary>
    /// With a factory, connections come from the factory instead of a connection string.
    /// </summary>
    public SqlDatabaseCatalog(IDbConnectionFactory factory, string label)
    {
        _factory = factory;
        _label = label;
    }

    public override IEnumerable<CatalogKeyRecord> Read()
    {
        Initialize();
        var records = new List<CatalogKeyRecord>();
        using (var ctx = new DbCommandContext(GetConnection(), true))
        {
            try
            {
                // Each result row holds the key ID as a Base32 string in column 0 and the
                // serialized record bytes in column 1.
                ctx.PrepareProcedure("KEYSTORE_READ");
                ctx.AddParameter("Label", _label);
                using (var reader = ctx.Command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        byte[] keyid = Base32Encoding.GetBytes(reader.GetString(0));
                        byte[] data = reader.ReadBinary(1);
                        // The lock covers only the _pending update, so parsing runs without
                        // holding _syncroot.
                        lock (_syncroot)
                        {
                            KeyEntry entry = MakeEntry(keyid);
                            // Rows read from the database are marked loaded, so Commit will not write
                            // them back; entries with pending modifications are kept as they are.
                            if (!(entry.State is ModifiedKeyState))
                            {
                                entry.State = new LoadedKeyState();
                                entry.Data = data;
                            }
                        }
                        try
                        {
                            // Parsing uses a separate KeyEntry so the cached entry is not touched.
                            // The result comes from the database rows, so updates or deletes not
                            // yet committed are not reflected in the returned records.
                            records.Add(ParseRecord(new KeyEntry(keyid) { Data = data }));
                        }
                        catch (Exception ex)
                        {
                            Log.Warning("W2060-14: failed to extract key record: {0}", ex.Message);
                            // This exception is itself caught below, so the caller sees E2060-15
                            // with this one as its inner exception.
                            throw new ApplicationException("E2060-14: key store content error.", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the procedure call, the reading or the parsing is reported as
                // E2060-15, and the records gathered so far are discarded.
                throw new ApplicationException("E2060-15: procedure KEYSTORE_READ unsuccessful.", ex);
            }
        }
        return records;
    }

    public override void Update(CatalogKeyRecord record)
    {
        // Nothing is written to the database here; the change waits in _pending until Commit.
        lock (_syncroot)
        {
            KeyEntry entry = MakeEntry(record.KeyID);
            BERWriter writer = new BERWriter();
            CatalogRecordSerializer saver = new CatalogRecordSerializer();
            // The record is serialized with no explicit tag, in the form ParseRecord reads back.
            saver.Serialize(record, writer, null);
            var data = writer.DocumentNode.GetOuterBytes();
            // The disposition is refreshed on every call, even when the data is unchanged.
            entry.Disposition = GetCatalogRecordDisposition(record);
            // An entry is marked for writing only when its bytes changed, so updating a just-read
            // record with identical content leaves it loaded and Commit sends nothing for it. A
            // deleted entry has null Data, so a later Update always turns it back into a write.
            if (!new ByteArrayComparer().Equals(data, entry.Data))
            {
                entry.Data = data;
                entry.State = new UpdateKeyState();
            }
        }
    }

    public override void Delete(byte[] keyid)
    {
        lock (_syncroot)
        {
            KeyEntry entry = MakeEntry(keyid);
            // The key is marked for deletion even if it was never read, so Commit will call
            // KEYSTORE_DELETE for it.
            entry.State = new DeleteKeyState();
            entry.Disposition = KeyDisposition.None;
            entry.Data = null;
        }
    }

    public override void Commit()
    {
        int expected = 0;
        int affected = 0;
        int count;
        var committed = new List<KeyEntry>();
        // The whole commit, including all procedure calls, runs under _syncroot, so Update, Delete
        // and Read's state refresh wait until it finishes.
        lock (_syncroot)
        {
            using (var ctx = new DbCommandContext(GetConnection(), true))
            {
                // Only entries in an update or delete state are sent; loaded entries are skipped.
                foreach (var item in _pending.Where(e => e.Value.State is ModifiedKeyState))
                {
                    string strid = item.Key.ToBase32();
                    KeyEntry entry = item.Value;

                    switch (entry.State)
                    {
                        case UpdateKeyState _:
                            ctx.PrepareProcedure("KEYSTORE_WRITE");
                            ctx.AddParameter("Label", _label);
                            ctx.AddParameter("KeyID", strid);
                            ctx.AddParameter("Disposition", (int)entry.Disposition);
                            ctx.AddParameter("Data", entry.Data);
                            break;
                        case DeleteKeyState _:
                            ctx.PrepareProcedure("KEYSTORE_DELETE");
                            ctx.AddParameter("Label", _label);
                            ctx.AddParameter("KeyID", strid);
                            break;
                        default: continue;
                    }
                    try
                    {
                        // Each procedure returns its affected row count as a scalar, and the
                        // counts are summed against one expected row per call.
                        count = (int)ctx.Command.ExecuteScalar();
                    }
                    catch (Exception ex)
                    {
                        throw new KeyStoreWritingException("E2060-19: procedure " + ctx.Command.CommandText + " failed.", ex);
                    }
                    affected += count;
                    expected++;
                    committed.Add(item.Value);
                }

                // For example, three modified entries returning 1, 1 and 0 give affected 2 and
                // expected 3, and the commit fails with E2242-06.
                if (affected != expected)
                {
                    throw new KeyStoreWritingException(
                        "E2242-06: key store writing error; failed to save modifications (" + affected.ToString() + ", " + expected.ToString() + ").");
                }
            }
            // States are reset only after every call succeeded and the counts matched. After any
            // failure all entries stay modified, and the next Commit sends them again, including
            // those already written.
            foreach (var item in committed)
            {
                item.State = new LoadedKeyState();
            }
        }
    }

    private void Initialize()
    {
        // Only sets the flag on the first call; later calls return at once.
        if (_initialized)
        {
            return;
        }
        _initialized = true;
    }

    private CatalogKeyRecord ParseRecord(KeyEntry entry)
    {
        // Entry data must start with a sequence holding one serialized record.
        BERReader reader = new BERReader(entry.Data);
        reader.ReadStartSequence();
        CatalogKeyRecord record = new CatalogRecordSerializer().Deserialize(reader);
        // The key ID inside the record must equal the row's key ID; a mismatch throws.
        if (!new ByteArrayComparer().Equals(entry.KeyID, record.KeyID))
        {
            throw new Exception("keyid mismatch in [SqlDatabaseCatalog].");
        }
        return record;
    }

    /// <summary>
    /// Flags are combined, so a record with a private key and a certificate attribute gives
    /// HasPrivateKey | HasCertificate, sent as 3 in the Disposition parameter.
    /// </summary>
    private KeyDisposition GetCatalogRecordDisposition(CatalogKeyRecord record)
    {
        KeyDisposition disp = KeyDisposition.None;
        if (record.PrivateKey != null)
        {
            disp |= KeyDisposition.HasPrivateKey;
        }
        if (record.Attributes.Any(a => a.Kind == (int)KeyAttribute.Certificate))
        {
            disp |= KeyDisposition.HasCertificate;
        }
        return disp;
    }

    /// <summary>
    /// Returns the existing entry for the key ID, or adds a new one with no state or data. Callers
    /// hold _syncroot.
    /// </summary>
    private KeyEntry MakeEntry(byte[] keyid)
    {
        KeyEntry entry;
        if (!_pending.TryGetValue(keyid, out entry))
        {
            _pending.Add(keyid, entry = new KeyEntry(keyid));
        }
        return entry;
    }

    private IDbConnection GetConnection()
    {
        Initialize();
        IDbConnection connection;
        // A factory connection is returned as the factory provides it; only a connection created
        // from the connection string is opened here.
        if (_factory != null)
        {
            connection = _factory.GetConnection();
        }
        else
        {
            connection = new SqlConnection(_cs);
            connection.Open();
        }
        return connection;
    }

    private IDbCommand CreateProcedureCall(IDbConnection c, string procname)
    {
        return PrepareCommand(c.CreateCommand(), procname);
    }

    private IDbCommand PrepareCommand(IDbCommand cmd, string procname, IDbTransaction t = null)
    {
        cmd.CommandType = CommandType.StoredProcedure;
        cmd.CommandText = procname;
        cmd.Transaction = t;
        cmd.Parameters.Clear();
        cmd.AddParameter("@Label", _label);
        return cmd;
    }

    private bool _initialized;
    private readonly IDbConnectionFactory _factory;
    private readonly string _cs, _label;
    private readonly object _syncroot = new object();
    /// <summary>
    /// Keyed by key ID content through ByteArrayComparer, this holds every key read, updated or
    /// deleted for the lifetime of the catalog.
    /// </summary>
    private readonly SortedList<byte[], KeyEntry> _pending = new SortedList<byte[], KeyEntry>(new ByteArrayComparer());

    /// <summary>
    /// These are bit flags, so the values must stay powers of two for combinations to remain
    /// distinct.
    /// </summary>
    private enum KeyDisposition
    {
        None = 0,
        HasPrivateKey = 1,
        HasCertificate = 2,
    }

    private class KeyEntry
    {
        public readonly byte[] KeyID;
        public KeyEntry(byte[] id)
        {
            KeyID = id;
        }
        public KeyState State;
        public KeyDisposition Disposition;
        /// <summary>
        /// Serialized record bytes, or null after Delete.
        /// </summary>
        public byte[] Data;
    }

    private abstract class KeyState
    {
    }

    /// <summary>
    /// Base of the states that Commit writes to the database.
    /// </summary>
    private abstract class ModifiedKeyState: KeyState
    {
    }

    private class LoadedKeyState : KeyState
    {
    }

    private class UpdateKeyState : ModifiedKeyState
    {
    }

    private class DeleteKeyState : ModifiedKeyState
    {
    }
}

}//EOF
