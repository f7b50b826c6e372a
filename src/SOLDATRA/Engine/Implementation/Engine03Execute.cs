using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Common;

using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.Interfaces;
using SOLDATRA.Op;
using SOLDATRA.PhysicalSchema;

namespace SOLDATRA.Engine.Implementation
{
/// <summary>
/// The <see cref="Engine03Execute"/> class...
/// </summary>
internal abstract class Engine03Execute : Engine02OpenClose
{
    /// <summary>
    /// <see cref="NumberOfParallelExecutions"/> currently accepted by the VDB.
    /// </summary>
    public const int NumberOfParallelExecutions = 1;

    /// <summary>
    /// <see cref="_queue"/> contains any Execute operations that are waiting for the active list to
    /// empty.
    /// </summary>
    private readonly Queue<ExecuteEvent> _queue = new Queue<ExecuteEvent>();

    /// <summary>
    /// <see cref="_active"/> contains any <see cref="ExecuteEvent"/>s that are currently being
    /// processed.
    /// </summary>
    private readonly HashSet<ExecuteEvent> _active = new HashSet<ExecuteEvent>();

    /// <summary>
    /// The <see cref="Engine03Execute"/> class...
    /// </summary>
    protected Engine03Execute()
    {
        // Each handler is registered for one event type, so every ExecuteEvent, completion and
        // schema-change notice is dispatched to the matching method below.
        AddHandler<ExecuteEvent>(ProcessExecute);
        AddHandler<ExecuteCompleteEvent>(ProcessExecuteComplete);
        AddHandler<SchemaModifiedEvent>(ProcessSchemaModified);
    }

    protected override void OnStateChanged(StateBase sold, StateBase snew)
    {
        base.OnStateChanged(sold, snew);

        if (snew is Opened)
        {
        }
    }

    /// <summary>
    /// On failure every active and queued execute is completed with the failure's error, so no
    /// caller stays blocked waiting on them.
    /// </summary>
    protected override void OnEnterFailed(Failed failed)
    {
        foreach (var e in _active)
            e.Complete(failed.Error);
        while (0 < _queue.Count)
            _queue.Dequeue().Complete(failed.Error);
        // The active set is cleared only after the loop, because removing entries while
        // enumerating a HashSet throws.
        _active.Clear();

        base.OnEnterFailed(failed);
    }

    /// <summary>
    /// The function <see cref="ProcessExecute(ExecuteEvent)"/> ...
    /// </summary>
    private void ProcessExecute(ExecuteEvent e)
    {
        var schedule = false;
        Exception error = null;

        try
        {
            // Only states implementing ICanExecute accept executes; any other state completes the
            // event at once with E2124-16.
            if (State is ICanExecute)
            {
                if (CanExecuteNow(e))
                {
                    // Internal executes go through the queue and run on a background task, so the
                    // event stays open until ExecuteCompleteEvent completes it.
                    if (e.IsInternal)
                    {
                        _queue.Enqueue(e);
                        FlushExecuteQueue();
                        schedule = true;
                    }
                    else
                    {
                        // External executes get a connection and are marked with disposition 1,
                        // which tells the caller to run ExecuteTask on its own thread once the
                        // event completes.
                        AssociateLogicalChannel(e);
                        _active.Add(e);
                        e.Disposition = 1 /*Task*/;
                    }
                }
                else
                {
                    // When the state cannot run the event now, it is parked with the execute
                    // waiters; the event is completed here only if that enqueue returns false.
                    schedule = _executewaiters.Enqueue(e);
                }
            }
            else throw new EngineException(DB_STATUS.E_ENGINE_STATE, "E2124-16: cannot execute in state [" + State + "].");
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // Every path that neither scheduled nor parked the event completes it here, with the
        // caught error or with null.
        if (!schedule)
        {
            e.Complete(error);
        }
    }

    /// <summary>
    /// The function <see cref="AssociateLogicalChannel"/> maintains an open logical channel
    /// to the VDB for subsequent operations ...
    /// </summary>
    private void AssociateLogicalChannel(ExecuteEvent e)
    {
        if (e.LC is null)
        {
            e.LC = AllocateConnection();
            e.AllocatedLC = true;
        }
    }

    /// <summary>
    /// <see cref="ProcessExecuteComplete(ExecuteCompleteEvent)"/>
    /// </summary>
    private void ProcessExecuteComplete(ExecuteCompleteEvent e)
    {
        var executed = e.E;

        // A connection allocated for this event is released before anything else, so the next
        // execute can reuse its handle.
        if (executed.AllocatedLC)
        {
            executed.LC.Release();
            executed.AllocatedLC = false;
        }

        if (_active.Remove(executed))
        {
            // While a schema change is pending, the last finishing execute moves the engine to
            // SchemaWait instead of starting more work.
            if (_active.Count == 0 && State is SchemaPending)
            {
                SetState(new SchemaWait());
            }
            else
            {
                FlushExecuteQueue();
            }
        }
        else
        {
            // The result is still completed below even when the event was not active.
            Warning(true, $"W4633-06: execute event was not active.");
        }

        // Task-disposition events were already completed in ProcessExecute; completing them again
        // would signal the caller twice.
        if (executed.Disposition != 1 /*Task*/)
        {
            executed.Complete(executed.Result.Error);
        }
    }

    private void ProcessSchemaModified(SchemaModifiedEvent e)
    {
        // A schema change while executes are running waits in SchemaPending until they drain;
        // otherwise the engine goes straight to SchemaWait.
        if (State is Opened)
        {
            if (0 < _active.Count)
            {
                SetState(new SchemaPending());
            }
            else
            {
                SetState(new SchemaWait());
            }
        }
        else
        {
            ReportUnhandledEvent(e);
        }
    }

    /// <summary>
    /// <see cref="ConvertToCommandCode(object)"/> returns a command code byte sequence
    /// from the supplied <paramref name="command"/> argument. The argument may be:
    ///     <list type="bullet">
    ///         <item>
    ///         <p>Command code bytes - previously parsed action.</p>
    ///         </item>
    ///         <item>
    ///         <p>List of instructions - encoded first.</p>
    ///         </item>
    ///         <item>
    ///         <p>Single instruction - wrapped in a list first.</p>
    ///         </item>
    ///         <item>
    ///         <p>Code-Let instance - codelet prepared.</p>
    ///         </item>
    ///      </list>
    /// </summary>
    protected override byte[] ConvertToCommandCode(object command)
    {
        byte[] result = null;

        // Each pass rewrites the command one step closer to bytes: an instruction becomes a list,
        // a list is encoded, a codelet yields its code. A codelet whose code is null would loop
        // forever.
        while (result is null)
        {
            switch (command)
            {
                case byte[] code:
                {
                    result = code;
                    break;
                }
                case IEnumerable<Instruction> list:
                {
                    command = new Interop.VmCodeWriter().Encode(list);
                    break;
                }
                case Instruction insn:
                {
                    command = new[] { insn };
                    break;
                }
                case IDataEngineCodelet codelet:
                {
                    command = codelet.CommandCode;
                    break;
                }
                default:
                {
                    throw new ArgumentException($"E2124-19: cannot use [{command}] as an argument.");
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The function <see cref="ParseSQL(SQLCompilerParameters)"/> ...
    /// </summary>
    protected IDataEngineCodelet ParseSQL(SQLCompilerParameters p)
    {
        return Parser.GenerateDynamicCode(p);
    }

    /// <summary>
    /// The function <see cref="CreateExecuteEvent(object, LogicalConnection, bool, bool, bool)"/> creates an
    /// <see cref="IDataEngine"/> event that is handled by the execution engine ...
    /// </summary>
    protected ExecuteEvent CreateExecuteEvent(object command,
        LogicalConnection lc, bool isinternal, bool releaselc = false, bool schemaread = false)
    {
        return new ExecuteEvent(command, lc, isinternal, releaselc, schemaread);
    }

    protected ExecuteEvent CreateExecuteEvent(object command, EngineExecuteOptions options)
    {
        return new ExecuteEvent(command, options);
    }

    /// <summary>
    /// The function <see cref="FlushExecuteQueue"/> ...
    /// </summary>
    private void FlushExecuteQueue()
    {
        // With NumberOfParallelExecutions at 1, at most one queued execute runs at a time.
        while (_queue.Any() && _active.Count < NumberOfParallelExecutions)
        {
            var e = _queue.Dequeue();
            ScheduleExecution(e);
        }
    }

    /// <summary>
    /// The function <see cref="ScheduleExecution"/> ...
    /// </summary>
    private void ScheduleExecution(ExecuteEvent e)
    {
        // The event is added to the active set before the task starts, so a quick completion
        // always finds it there.
        _active.Add(e);

        AssociateLogicalChannel(e);

        Task.Factory.StartNew(() => ExecuteTask(e));
    }

    /// <summary>
    /// The function <see cref="ExecuteTask(ExecuteEvent)"/> ...
    /// </summary>
    protected void ExecuteTask(ExecuteEvent e)
    {
        byte[] commandcode;
        Exception error = null;

        try // Finally Queue
        {
            // ValidateEventProcessing(false) is called before the command is converted or sent to
            // the VDB.
            ValidateEventProcessing(false);

            commandcode = ConvertToCommandCode(e.Command);

            // A connection created after the engine opened has no catalog yet, so the catalog is
            // opened on it before the command runs.
            if (e.LC.CatalogPending)
            {
                UseCatalog(e.LC);
            }

            e.Result = ExecuteWork(e.LC, commandcode);
        }
        catch (Exception ex)
        {
            // An earlier partial result is kept, so the error is always attached to a result
            // object.
            e.Result = e.Result ?? new EngineExecuteResult();
            e.Result.Error = ex; error = ex;
        }
        finally
        {
            if (ShowExecute)
            {
                var severity = error is null ? LogSeverity.Debug : LogSeverity.Error;
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this,
                    $"M4222-23: command [{e.Command}] " + (error != null ? ("failed: " + error.Message) : "succeeded."))
                    .WithData((e.Command as IDataEngineCodelet)?.Listing)
                        .WithData((e.Command as Instruction[])?.ToSeparatorList("\n"))
                                .Submit();
            }
        }
        // Completion is posted as an event, so the bookkeeping in ProcessExecuteComplete runs in
        // the event handler and not on this worker thread.
        QueueEvent(new ExecuteCompleteEvent(e));
    }

    private bool CanExecuteNow(ExecuteEvent e)
    {
        bool result;
        if (State is Opened)
        {
            result = true;
        }
        else if ((State is Opening || State is Closing) && e.IsInternal)
        {
            result = true;
        }
        else if (State is SchemaWait && e.IsSchemaRead)
        {
            // NOTE All other execute event types wait on SchemaWait ...
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }
}
}
