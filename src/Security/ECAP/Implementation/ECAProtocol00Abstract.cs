/*
 * Base for ECAP protocol objects. It declares the members each role supplies: keys, state,
 * sequence counters and protection. It also provides per-instance ids, trace helpers gated by
 * trace flags, and dispose plumbing.
 */
namespace Security.ECAP.Implementation;

using System;
using System.Threading;
using Common;
using Security.Diagnostics;
using Security.Interfaces;

internal abstract class ECAProtocol00Abstract : ISecurityProtocolTerminal
{
    private readonly int _id;
    /// <summary>
    /// Shared by all instances of every subclass and incremented atomically, so each instance gets
    /// a distinct id, the first being 1.
    /// </summary>
    private static int _idseed = 0;

    public abstract SecurityProtocolDisposition Disposition { get; }

    public abstract object Identifier { get; }

    public abstract bool IsClient { get; }

    public abstract ISecurityPrincipal Local { get; }

    protected abstract ISecurityProtocolProtection Protection { get; }

    public abstract object ProtectionSelector { get; }

    public abstract ISecurityPrincipal Remote { get; }

    public abstract Key R1 { get; protected set; }

    public abstract Key R2 { get; protected set; }

    protected abstract long SequenceInput { get; }

    protected abstract long SequenceOutput { get; }

    public abstract Key Secret { get; protected set; }

    protected abstract IServiceProvider SP { get; }

    protected abstract ProtocolState State { get; }

    public abstract byte[] Tweak { get; set; }

    protected bool WasDisposed { get; private set; }

    protected bool ShowIO => ClassTrace.IsTraceEnabled(typeof(ECAProtocolIOTraceFlag));

    protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(ECAProtocolVerboseTraceFlag));

    protected bool ShowStore => this.Verbose;

    /// <summary>
    /// An instance that received id 3 prints its runtime type name followed by "(3)".
    /// </summary>
    public override string ToString() => this.GetType().Name + "(" + this._id.ToString() + ")";

    public abstract void SetParameter(string key, object value);

    public abstract object Start();

    public abstract object Process(object m);

    public abstract object GetResult(string key);

    protected void Warning(string message) => Log.Warning("{0}", message);

    protected void Trace(bool condition, string message, params object[] data)
    {
        if (condition)
        {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }
    }

    /// <summary>
    /// Uses the Verbose trace flag as the condition.
    /// </summary>
    protected void Trace(string message, params object[] data)
    {
        this.Trace(this.Verbose, message, data);
    }

    protected void TraceReceive(object m)
    {
        if (this.ShowIO)
        {
            Log.Debug($"[{this.ToString().PadRight(30)}] ==> {this.SequenceInput,-3} {m.GetType().Name}");
        }
    }

    protected void TraceSend(object m)
    {
        if (this.ShowIO)
        {
            // Prints SequenceOutput minus one, so with SequenceOutput at 5 the line shows 4.
            Log.Debug($"[{this.ToString().PadRight(30)}] <== {this.SequenceOutput - 1,-3} {m.GetType().Name}");
        }
    }

    protected ECAProtocol00Abstract()
    {
        this._id = Interlocked.Increment(ref _idseed);
    }

    /// <summary>
    /// Dispose(bool) runs before WasDisposed becomes true, so overrides still see false. A second
    /// call runs Dispose(bool) again.
    /// </summary>
    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
        this.WasDisposed = true;
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Returns false at the end of the override chain, meaning no layer claimed the key.
    /// </summary>
    protected virtual bool OnParameterSet(string key, object value) => false;

    protected abstract void ProcessProtectionSelector(Elements.ProtectionSelectorElement selector);
}
