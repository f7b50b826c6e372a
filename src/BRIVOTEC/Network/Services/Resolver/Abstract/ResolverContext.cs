/*
 * Base of the resolver's completion tree. Each context has an ID, an optional parent and two
 * flags. IsContextCompleted says its own work is done. IsCompleted says CheckCompleted also holds,
 * and subclasses extend that check to cover their children. SetComplete sets the first flag, then
 * the second when the check passes, raises Completed, and asks the parent to re-check, so
 * completion climbs the tree as the last child finishes.
 */
using System;
using Common;

namespace BRIVOTEC.Network.Services.Resolver.Abstract
{
  internal abstract class ResolverContext
  {
    public Exception Error { get; protected set; }

    public Int32 ID { get; }

    public Boolean IsCompleted { get; private set; }

    protected Boolean IsContextCompleted { get; set; }

    public ResolverContext Parent { get; internal set; }

    public event EventHandler Completed;

    public ResolverContext(ResolverContext parent)
    {
      ID = ObjectNumberFactory.GetNextID();
      Parent = parent;
    }

    public Boolean Verbose { get; set; }

    public override String ToString() => GetType().Name + "(" + ID + ")";

    protected void Trace(Boolean condition, LogSeverity severity, String message, params Object[] data)
    {
      if (condition)
      {
        Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
      }
    }

    public ResolverContext WithParent(ResolverContext parent)
    {
      Parent = parent;
      return this;
    }

    public void SetComplete(Exception error = null)
    {
      if (!IsContextCompleted)
      {
        // Only the first call records an error, and an error that is already set is kept.
        Error = Error ?? error;
        IsContextCompleted = true;
      }

      if (!IsCompleted)
      {
        IsCompleted = CheckCompleted();

        if (IsCompleted)
        {
          OnContextCompleted();
          Completed?.Invoke(this, null);
        }

        // The parent re-checks on every call made while this context is not yet complete, even
        // when this call did not complete it.
        if (Parent != null)
        {
          Parent.TryComplete();
        }
      }
    }

    protected virtual void TryComplete()
    {
      if (CheckCompleted())
      {
        SetComplete();
      }
    }

    protected virtual Boolean CheckCompleted() => IsContextCompleted;

    protected virtual void OnContextCompleted()
    {
    }
  }
}
