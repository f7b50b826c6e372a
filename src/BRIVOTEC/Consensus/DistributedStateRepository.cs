/*
 * Keeps, per consensus key, the ordered sequence of master lists this node has seen, loading it
 * from the node's database on first use and capturing each newly seen list back to it. Read hands
 * a distributed state the newest list. Write records the state's list and marks whether the
 * sequence has no gaps. Loose drops both the in-memory entry and the stored lists. Attachment
 * queries and writes go through CUBEFunctionDriver with the key's bytes as the anchor. Entry holds
 * the sorted lists and a lazily computed completeness flag.
 */
using DORLERIA.Streams.Abstract;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Database.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.CongregationStates;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Consensus
{
  /// <remarks>
  /// The scope of an entry is the set of master-lists created for a key, which 
  /// includes all attachments to the genesis block.
  /// </remarks>
  public class DistributedStateRepository
  {
    public DistributedStateRepository(IConsensusNode node)
    {
      Node = node ?? throw new ArgumentNullException(nameof(node));
      _table = new Dictionary<ConsensusKey, Entry>();
    }

    protected IBRIVOTECDA Database => Node.Database;

    public IConsensusNode Node { get; }

    private readonly Dictionary<ConsensusKey, Entry> _table;

    protected bool ShowIO
    {
      get { return false; }
    }

    protected bool ShowLifeCycle
    {
      get { return false; }
    }

    public override string ToString() => "DSR(" + Node?.ToString() + ")";

    private void Trace(bool condition, string message)
    {
      if (condition)
      {
      }
    }

    /// <summary>
    /// End-of-life directive.
    /// </summary>
    /// <param name="key"></param>
    public void Loose(ConsensusKey key)
    {
      // Because create is false, a key that was never loaded is left alone and the database is not
      // touched.
      Entry entry = GetEntry(key, create: false);
      if (entry != null)
      {
        Database.LooseMasterList(Node.Address, key);
        _table.Remove(key);
      }
    }

    public void Read(IDistributedState ds)
    {
      Entry item = GetEntry(ds.Key, create: true);
      if (item != null)
      {
        // LastML is the list with the highest sequence loaded, or null when the entry holds none.
        ds.MasterListExisting = item.LastML;
      }
      Trace(ShowIO, "DS-R " + ds.Key?.ToString() + ": " + ds.MasterListExisting?.ToString());
    }

    public IEnumerable<MasterList> ReadHistory(ConsensusKey key)
    {
      IEnumerable<MasterList> lists;
      Entry item = GetEntry(key, create: false);
      if (item != null)
      {
        lists = item.Read();
      }
      else
      {
        lists = null;
      }
      return lists;
    }

    public IEnumerable<AttachResult> ReadAttachments(IDistributedState ds, IFunctionCallContext fcc, QueryParameters query)
    {
      QueryRequest request = new QueryRequest();
      request.AnchorKey = ds.Key.Bytes;
      request.Parameters = query;
      QueryResponse response = CUBEFunctionDriver.Query(fcc, request);
      IEnumerable<AttachResult> attrs = response.Attachments;
      return attrs;
    }

    public void Write(IDistributedState ds)
    {
      if (ds.State is ConsensusStateWithMasterList state)
      {
        Entry entry = GetEntry(ds.Key, create: true);
        // Insert returns false for a sequence already held, so only new lists are captured to the
        // database.
        if (entry.Insert(state.ML))
        {
          Database.CaptureMasterList(Node.Address, state.ML);
        }
        // IsComplete is read right after an Insert, so the entry is never empty at this point.
        state.IsSynchronized = entry.IsComplete;
        Trace(ShowIO, "DS-W " + ds.Key?.ToString() + ": " + state.ML?.ToString() + " " + state.IsSynchronized.ToString());
      }
      else
      {
        Loose(ds.Key);
      }
    }

    

    public IEnumerable<AttachResult> WriteAttachments(IDistributedState ds, IFunctionCallContext fcc, IEnumerable<AttachParameters> attachments)
    {
      Entry entry=GetEntry(ds.Key,create:true);

      // Only a Master state may attach; any other state throws before a request is built.
      if(ds.State is Master)
      {
        AttachRequest request = new AttachRequest();
        request.AnchorKey = ds.Key.Bytes;
        request.Parameters = attachments.ToList();
        AttachResponse response = CUBEFunctionDriver.Attach(fcc, request);
        return response.Results;
      }
      else
      {
        throw new InvalidOperationException("E4081-11: DSR cannot write attachments" + " in state [" + ds.State + "].");
      }
    }

    #region Private methods
    private Entry GetEntry(ConsensusKey key, bool create)
    {
      Entry entry;
      // The single & evaluates TryGetValue even when create is false. On a miss with create false,
      // the out parameter leaves entry null for the caller.
      if(!_table.TryGetValue(key, out entry) & create)
      {
        entry = new Entry(key);
        // Stored lists are replayed through Insert before the entry is added to the table, so a
        // new entry starts with whatever the database holds for this node and key.
        Node.Database.LoadMasterList(Node.Address, key, (ml) => entry.Insert(ml));
        _table.Add(key, entry);
        Trace(ShowLifeCycle, "+++++ loaded [" + Node.Address?.ToString() + "," + entry.Key?.ToString() + "]");
      }
      return entry;
    }

    private void RemoveEntry(Entry entry)
    {
      if(_table.Remove(entry.Key))
      {
        Trace(ShowLifeCycle, "----- unload [" + Node.Address?.ToString() + "," + entry.Key?.ToString() + "]");
      }
    }
    #endregion

    #region public class Entry
    /// <summary>
    /// Protected yet accessible way to catalog master-list sequences.
    /// </summary>
    public class Entry
    {
      public Entry(ConsensusKey key)
      {
        Key = key;
        _lists = new SortedList<long, MasterList>();
        // Sets up the first lazy flag. Each later Insert that adds a list replaces it, so
        // completeness is recomputed only on the next read after a change.
        InvalidateIsComplete();
      }

      private readonly SortedList<long,MasterList> _lists;
      private Lazy<bool> _iscomplete;

      public IEnumerable<AttachParameters> Attachments
      {
        // Flattens attachments across all lists in ascending sequence order.
        get { return _lists.Values.SelectMany(l => l.Attachments); }
      }

      public int Count
      {
        get { return _lists.Count; }
      }

      public bool IsComplete
      {
        get { return _iscomplete.Value; }
      }

      public ConsensusKey Key { get; }

      public MasterList LastML
      { 
        get { return _lists.Values.LastOrDefault(); } 
      }

      public bool Insert(MasterList ml)
      {
        bool dirty = false;
        if(!_lists.ContainsKey(ml.Sequence))
        {
          _lists.Add(ml.Sequence, ml);
          InvalidateIsComplete();
          dirty = true;
        }
        return dirty;
      }

      public IEnumerable<MasterList> Read()
      {
        return _lists.Values;
      }

      private void InvalidateIsComplete()
      { 
        _iscomplete = new Lazy<bool>(ValidateIsComplete); 
      }

      private bool ValidateIsComplete()
      {
        bool iscomplete;
        // a valid list will not be empty, nor will it have sequence numbers with gaps
        // it will begin at 1 and end at Count
        long first = _lists.First().Key, last = _lists.Last().Key;
        // Worked examples: sequences 1,2,3 give first 1 and last 3, and 3-1+1 = 3 equals Count, so
        // true. Sequences 1,2,4 give 4 against Count 3, and 2,3 start at 2, so both are false.
        // With no lists, First() throws.
        iscomplete = (1L == first) && ((last - first + 1L) == _lists.Count);
        return iscomplete;
       }
    }
    #endregion
  } //c:DistributedStateRepository
} //ns:BRIVOTEC.Consensus
