/*
 * Runs actions once at a later time, each registered under a caller key and driven by one shared
 * System.Threading.Timer. SetTimeout and CancelTimeout change two tables under one lock: _actions
 * orders actions by due time in ticks, and _map links each key to its due tick. After each change
 * SetTimer arms the one-shot timer for the earliest entry. OnTimeout removes every due action,
 * re-arms the timer and then runs those actions.
 */
namespace Common;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public sealed class TimerScheduler : IDisposable
{
  public static TimerScheduler Instance => _instance.Value;
  private static readonly Lazy<TimerScheduler> _instance = new(()=>new());

  public TimerScheduler()
    {
      _actions = new SortedList<long,Action>();
      _map = new Dictionary<object,long>();
      _timer = new Timer(OnTimeout);
    }
  public void Dispose()
    {
      _wasdisposed = true;
      _timer?.Dispose();
      _actions.Clear();
      _map.Clear();
      GC.SuppressFinalize(this);
    }
  public void SetTimeout(object key, double timeout, Action action)
    {
      // Once the scheduler is disposed, new timeouts are dropped without error.
      if (_wasdisposed)
        {
          return;
        }
      var t = DateTime.UtcNow;
      t = t.AddSeconds(timeout);
      long newkey = t.Ticks;
      lock (_syncroot)
        {
          // Registering a key that is already pending replaces its earlier action and due time.
          if (_map.TryGetValue(key, out var oldkey))
            {
              _actions.Remove(oldkey);
              _map.Remove(key);
            }
          // Due times serve as sorted-list keys, so a clash is moved one tick (100 ns) later. Two
          // actions set for the same tick therefore run in the order they were added.
          while (_actions.ContainsKey(newkey))
            {
              newkey++;
            }
          _actions.Add(newkey, action);
          _map.Add(key, newkey);
          SetTimer();
        }
    }
  public bool CancelTimeout(object? key)
    {
      var result = false;
      lock (_syncroot)
        {
          if ((key is not null) && _map.TryGetValue(key, out var oldkey))
            {
              _actions.Remove(oldkey);
              _map.Remove(key);
              result = true;
            }
        }
      return result;
    }
  private void SetTimer()
    {
      if (_actions.Any())
        {
          var key = _actions.First().Key;
          var diff = key - DateTime.UtcNow.Ticks;
          // An overdue entry gets a zero delay and fires at once.
          if (diff < 0)
            diff = 0;
          // A period of Timeout.Infinite makes the timer one-shot, and OnTimeout re-arms it. For example, 25,000
          // ticks truncate to 2 ms.
          _timer.Change((int)(diff / TimeSpan.TicksPerMillisecond), Timeout.Infinite); // convert from Ticks(100ns) to milliseconds
        }
      else
        {
          _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
  private void OnTimeout(object? state)
    {
      var list = new List<Action>();
      lock (_syncroot)
        {
          while (_actions.Any())
            {
              KeyValuePair<long,Action> pair = _actions.First();
              if (pair.Key > DateTime.UtcNow.Ticks)
                break;
              _actions.Remove(pair.Key);
              // This finds the key whose entry points at this tick. The match is unique because
              // due times are kept distinct.
              _map.Remove(_map.First(e => e.Value == pair.Key).Key);
              list.Add(pair.Value);
            }
          SetTimer();
        }
      // Actions run after the lock is released, so an action may call SetTimeout or CancelTimeout
      // itself. An exception from one action is discarded, and the remaining actions still run.
      foreach (var action in list)
        {
          try
            {
              action();
            }
          catch (Exception)
            {
            }
        }
    }

  private readonly SortedList<long, Action> _actions;
  private readonly Dictionary<object, long> _map;
  private readonly object _syncroot = new object();
  private readonly System.Threading.Timer _timer;
  private bool _wasdisposed;
}
