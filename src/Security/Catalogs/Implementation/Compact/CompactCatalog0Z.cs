namespace Security.Catalogs.Implementation.Compact
{
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Security.Interfaces.Catalogs;

/// <summary>
/// The handlers of the compact catalog: the records are loaded from the stream on first use, kept in
/// memory, changed by updates and deletes, and written back whole on a commit that follows a change.
/// </summary>
internal abstract class CompactCatalog0Z : CompactCatalog01State
{
    /// <summary>
    /// The records by key identifier; a subclass sets the collection up.
    /// </summary>
    protected SortedList<byte[], CatalogKeyRecord> _records;

    protected CompactCatalog0Z() : base()
    {
        AddHandler<ReadEvent>(OnRead);
        AddHandler<UpdateEvent>(OnUpdate);
        AddHandler<DeleteEvent>(OnDelete);
        AddHandler<CommitEvent>(OnCommit);
        AddHandler<LoadCompleteEvent>(OnLoadComplete);
        AddHandler<SaveCompleteEvent>(OnSaveComplete);
    }

    protected virtual bool ShowVerbose => false;

    public override string ToString() => GetType().Name;

    [System.Diagnostics.Conditional("VERBOSE")]
    protected void Trace(string message)
    {
        if (ShowVerbose)
        {
            Log.Debug("[{0,-30}] {1}", this, message);
        }
    }

    #region handlers

    private void OnRead(ReadEvent e)
    {
        if (EnsureLoaded(e))
        {
            e.Results = _records.Values.ToArray();
            e.Complete();
        }
    }

    private void OnUpdate(UpdateEvent e)
    {
        if (EnsureLoaded(e))
        {
            _records[e.Argument.KeyID] = e.Argument;
            SetState(new CatalogModified());
            e.Complete();
        }
    }

    private void OnDelete(DeleteEvent e)
    {
        if (EnsureLoaded(e))
        {
            e.WasRemoved = _records.Remove(e.KeyID);
            if (e.WasRemoved)
            {
                SetState(new CatalogModified());
            }
            e.Complete();
        }
    }

    private void OnCommit(CommitEvent e)
    {
        if (State is CatalogFailed failed)
        {
            e.Complete(failed.Error);
        }
        else if (State is CatalogModified)
        {
            Exception error = null;
            Stream stream = OpenStream(true);
            SetState(new CompactSave(stream));
            try
            {
                SaveProtected(stream);
                Trace("saved " + _records.Count + " records.");
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                CloseStream();
            }
            OnSaveComplete(new SaveCompleteEvent(error));
            e.Complete(error);
        }
        else
        {
            e.Complete();
        }
    }

    private void OnLoadComplete(LoadCompleteEvent e)
    {
        if (e.Error == null)
        {
            SetState(new CatalogIdle());
        }
        else if (!(State is CatalogFailed))
        {
            SetState(new CatalogFailed(e.Error));
        }
    }

    private void OnSaveComplete(SaveCompleteEvent e)
    {
        // A failed save keeps the changes, to be written by the next commit.
        SetState(e.Error == null ? (CatalogState)new CatalogIdle() : new CatalogModified());
    }

    #endregion

    /// <summary>
    /// Loads the records on first use; completes the event with the error where the catalog failed.
    /// </summary>
    private bool EnsureLoaded(CatalogWaitableEvent e)
    {
        if (State is CatalogEmpty)
        {
            Exception error = null;
            SetState(new CompactOpening());
            Stream stream = OpenStream(false);
            SetState(new CompactFirstLoading(stream));
            try
            {
                LoadProtected(stream);
                Trace("loaded " + _records.Count + " records.");
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                CloseStream();
            }
            // The load completion moves the state on before the waiting caller is released.
            OnLoadComplete(new LoadCompleteEvent(error));
        }
        if (State is CatalogFailed failed)
        {
            e.Complete(failed.Error);
            return false;
        }
        return true;
    }
}

}//ns
