/*
 * Holds the key records of a compact catalog in memory and moves them to and from one stream as a
 * BER sequence. That stream can be wrapped by an outer stream protection, and some of its entries
 * can be encrypted by an inner one. The public Read, Update, Delete and Commit calls do no work
 * themselves: each queues an event and blocks until it is handled, so catalog access is serialized
 * through the event machine. Loading removes the outer layer and parses plain and protected
 * entries into _records, while saving writes every record as a plain entry and wraps the result.
 * Protections set by SetProtection apply only to loads and saves that run after the call.
 */
namespace Security.Catalogs
{
using System;
using System.Collections.Generic;
using System.IO;
using Common;
using global::Serialization.BER;
using Security.Serialization;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Catalogs;
using Security.Interfaces.KeyStores;
using Security.Diagnostics;
using Security.Catalogs.Implementation.Compact;

internal abstract class CompactCatalog: CompactCatalog0Z, ICatalogProtection, ICatalog
{
    private ISecurityStreamProtection _outerprotection;
    private ISecurityStreamProtection _innerprotection;

    protected CompactCatalog()
    {
        // The ByteArrayComparer makes key IDs match by content rather than by array reference. It
        // also fixes the order in which SavePlain writes the records.
        _records = new SortedList<byte[], CatalogKeyRecord>(new ByteArrayComparer());
    }

    #region events

    public override IEnumerable<CatalogKeyRecord> Read()
    {
        // The event's Results are read only after WaitAndValidate returns, once the queued event
        // has been processed.
        var evt = QueueEvent(new ReadEvent()).WaitAndValidate();
        return evt.Results;
    }

    public override void Update(CatalogKeyRecord record)
    {
        QueueEvent(new UpdateEvent(record)).WaitAndValidate();
    }

    public override void Delete(byte[] keyid)
    {
        QueueEvent(new DeleteEvent(keyid)).WaitAndValidate();
    }

    public override void Commit()
    {
        QueueEvent(new CommitEvent()).WaitAndValidate();
    }
    #endregion

    private Stream UnProtect(Stream stream)
    {
        // With no outer protection the stream is used as it is.
        if (_outerprotection == null)
        {
            return stream;
        }
        // An empty stream, such as a newly created file, is passed through without decryption, so
        // it loads as an empty catalog instead of failing in UnProtect.
        if (stream.Length > 0)
        {
            return _outerprotection.UnProtect(stream, null);
        }
        return stream;
    }

    private Stream Protect(Stream stream)
    {
        if (_outerprotection == null)
        {
            return stream;
        }
        // Unlike UnProtect, this wraps every stream, including one that holds no records.
        return _outerprotection.Protect(stream, null);
    }

    public void SetProtection(ISecurityStreamProtection outer, ISecurityStreamProtection inner)
    {
        _outerprotection = outer;
        _innerprotection = inner;
    }

    #region load

    /// <summary>
    /// Decryption and parsing are caught separately so the log tells E3506-06 (outer unprotect
    /// failed) apart from E3506-07 (content could not be parsed). Both put the machine into
    /// CatalogFailed before rethrowing the original exception.
    /// </summary>
    protected override void LoadProtected(Stream stream)
    {
        Stream innerstream;
        try
        {
            innerstream = UnProtect(stream);
        }
        catch (Exception ex)
        {
            Log.CreateWarning()
                .WithEventCode(this, nameof(LoadProtected))
                .WithHeader("E3506-06: security catalog failed to unprotect key store stream:\n{0}", ex.ToSummaryString())
                .WithExceptionData(ex).Submit();

            SetState(new CatalogFailed(ex));
            throw;
        }
        try
        {
            LoadPlain(innerstream);
        }
        catch (Exception ex)
        {
            Log.CreateWarning()
                .WithEventCode(this, nameof(LoadProtected))
                .WithHeader("E3506-07: failed to parse key store stream:\n{0}", ex.ToSummaryString())
                .WithExceptionData(ex).Submit();
            
            SetState(new CatalogFailed(ex));
            throw;
        }
    }

    protected void LoadPlain(Stream stream)
    {
        var count = _records.Count;

        // A stream already at its end, for example an empty file, adds no records; otherwise it
        // must hold one top-level sequence.
        if (stream.Position < stream.Length)
        {
            BERReader reader = new BERReader(stream);
            reader.ReadStartSequence();
            while (!reader.Read().IsEndTag)
            {
                Tag tag = reader.Node.Tag;
                // Plain entries are read as nested record content in place, while a protected
                // entry arrives as one opaque byte value that LoadProtectedRecord decrypts.
                if (tag == PlainEntryTag)
                {
                    LoadPlainRecord(reader);
                }
                else if (tag == ProtectedEntryTag)
                {
                    LoadProtectedRecord(reader.Node.Value);
                }
                else
                {
                    // Any other tag makes the whole load fail and, through LoadProtected, leaves
                    // the catalog in CatalogFailed.
                    throw new KeyStoreFormatException("E3319-14: unhandled tag in catalog data.");
                }
            }
        }
    }

    private void LoadProtectedRecord(byte[] p)
    {
        // Protected entries cannot be read without the inner protection, so a catalog holding them
        // fails to load until SetProtection has supplied one.
        if (_innerprotection == null)
        {
            throw new InvalidOperationException("E3319-16: inner security is not set, unable to decrypt protected content.");
        }
        var stream = _innerprotection.UnProtect(new MemoryStream(p), null);
        BERReader reader = new BERReader(stream);
        reader.ReadStartSequence();
        // The decrypted content is a sequence of plain entries; any other tag inside it is skipped
        // without error.
        while (!reader.Read().IsEndTag)
        {
            Tag tag = reader.Node.Tag;
            if (tag == PlainEntryTag)
            {
                LoadPlainRecord(reader);
            }
        }
    }

    private void LoadPlainRecord(BERReader reader)
    {
        CatalogKeyRecord record = null;
        CatalogKeyRecord readrecord = new CatalogRecordSerializer().Deserialize(reader);
        // The first record seen for a key ID wins, so later duplicates in the stream, and records
        // already held in _records, are never overwritten.
        if (!_records.TryGetValue(readrecord.KeyID, out record))
        {
            _records.Add(readrecord.KeyID, readrecord);
        }
    }
    #endregion

    #region save

    protected override void SaveProtected(Stream destination)
    {
        Stream plainstream = SavePlain();
        Stream protectedstream = Protect(plainstream);
        // Writing restarts at position 0 and SetLength trims the stream to what was written. For
        // example, a 500-byte old catalog overwritten with 300 bytes is cut to 300, so no stale
        // tail remains to break the next parse.
        destination.Position = 0;
        protectedstream.CopyTo(destination);
        destination.SetLength(destination.Position);
    }

    private Stream SavePlain()
    {
        BERWriter writer = new BERWriter();
        CatalogRecordSerializer saver = new CatalogRecordSerializer();

        writer.WriteStartSequence();
        // Every record, including ones loaded from protected entries, is written with
        // PlainEntryTag; the inner protection is not used when saving.
        foreach (CatalogKeyRecord record in _records.Values)
        {
            saver.Serialize(record, writer, PlainEntryTag);
        }
        writer.WriteEndElement();
        // The finished sequence is returned as a new memory stream positioned at 0, ready for
        // Protect and copying.
        MemoryStream plainstream = new MemoryStream(writer.DocumentNode.GetOuterBytes());
        return plainstream;
    }

    /// <summary>
    /// Both tags are in the private class: the load code parses number 1 as a record in place and
    /// treats number 2 as encrypted bytes.
    /// </summary>
    private static readonly Tag PlainEntryTag = new Tag(TagClass.PRIVATE, true, 1);
    private static readonly Tag ProtectedEntryTag = new Tag(TagClass.PRIVATE, false, 2);
    #endregion

}
}//ns
