/*
 * Caches distributed-state objects per consensus key for one node. On a miss, or when the cached
 * state has expired, it builds a fresh state and loads it from the repository. Dispatch sends a
 * report to every cached state and gathers the messages each one yields on release. PerformTasks
 * sweeps out expired entries. The node always comes from the repository, so both work with the
 * same node.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using Common;
using Serialization.OBTANOR;
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Consensus
{
  class DistributedStateCache
  {
    public DistributedStateCache(DistributedStateRepository repository)
    {
      Repository = repository;
      _cachetable = new Dictionary<ConsensusKey, IDistributedState>();
    }

    private readonly Dictionary<ConsensusKey, IDistributedState> _cachetable;


    protected bool ShowLifeCycle
    {
      get { return false; }
    }

    public override string ToString() => "DS(" + Node.Address?.ToString() + ")";

    protected void Trace(bool condition, string message)
    {
      if (condition)
      {
      }
    }

    public int Count
    {
      get { return _cachetable.Count; }
    }

    public IEnumerable<IDistributedState> Entries
    {
      get { return _cachetable.Values; }
    }

    public IConsensusNode Node
    {
      get { return Repository.Node; }
    }

    public DistributedStateRepository Repository { get; }

    public IDistributedState Acquire(ConsensusKey key)
    {
      IDistributedState entry;
      // On a miss TryGetValue leaves entry null, so the load branch below runs. An expired hit is
      // removed and set to null, so it is reloaded too: for an expired key K, the old state is
      // dropped and a new one read from the repository takes its place.
      if (_cachetable.TryGetValue(key, out entry))
      {
        if (entry.IsExpired)
        {
          Remove(entry);
          entry = null;
        }
      }

      if(entry == null)
      {
        entry = new DistributedState(Node, key);
        Repository.Read(entry);
        _cachetable[key] = entry;
        Trace(ShowLifeCycle, "+++++ loaded [" + Node.Address?.ToString() + "," + key?.ToString() + "]");
      }


      return entry;
    }

    

    public List<BRIVOTEC.Network.Message> Dispatch(Report report)
    {
      var messages = new List<Message>();

      foreach(IDistributedState state in Entries)
      {
        try
        {
          state.Acquire();
          state.ReceiveReport(report);
        }
        finally
        {
          // Release sits in finally so every state that was acquired is released even when
          // ReceiveReport throws. In that case the exception still leaves the method and the
          // gathered list is not returned.
          messages.AddRange(state.Release());
        }
      }

      return messages;
    }

    public void PerformTasks()
    {
      // ToArray copies the expired entries first, because removing from the dictionary while
      // enumerating its Values would throw.
      IDistributedState[] tasks = _cachetable.Values.Where(e => e.IsExpired).ToArray();
      foreach (IDistributedState ds in tasks)
      {
        Remove(ds);
      }
    }

    private void Remove(IDistributedState ds)
    {
      if(_cachetable.Remove(ds.Key))
      {
        Trace(ShowLifeCycle, "----- unload [" + Node.Address?.ToString() + "," + ds.Key?.ToString() + "]");
      }
    }

    public void Clear()
    {
      
    }
  }
}
