/*
 * Pools native VDB handles behind logical connections. AllocateConnection reuses an idle handle,
 * or opens a new one with VdbOpen when none is idle. ReleaseConnection, reached through
 * VdbLogicalConnection.Release, puts the handle back on the idle queue. Both collections are
 * shared and are touched only under _conlock. When the state becomes ClosingNotMounted, a
 * CloseConnectionsEvent is queued, and its handler closes every idle handle before setting Closed.
 * CreateNewConnection marks late connections with CatalogPending, which leads the execute path to
 * call UseCatalog before that connection's first command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;

using SOLDATRA.BlockDevices;
using SOLDATRA.BlockDevices.Data;
using SOLDATRA.Diagnostics;
using SOLDATRA.Exceptions;
using SOLDATRA.Interop;

namespace SOLDATRA.Engine.Implementation
{

    /// <summary>
    /// The <see cref="InProcessEngine11Handles"/> class...
    /// </summary>
    internal abstract class InProcessEngine11Handles : InProcessEngine10Abstract
    {
        readonly object _conlock;
        /// <summary>
        /// Handles of released connections, handed out again in the order they were released.
        /// </summary>
        readonly Queue<IntPtr> _idleconnections;
        readonly HashSet<LogicalConnection> _activeconnections;

        protected InProcessEngine11Handles() : base()
        {
            _idleconnections = new Queue<IntPtr>();
            _activeconnections = new HashSet<LogicalConnection>();
            _conlock = new object();

            AddHandler<CloseConnectionsEvent>(ProcessConnectionsClosed);
        }

        protected override void OnStateChanged(StateBase? sold, StateBase? snew)
        {
            base.OnStateChanged(sold, snew);

            // The close is queued as an event rather than done here, so the idle handles are
            // closed by the event handler after this state change has finished.
            if (snew is ClosingNotMounted)
            {
                QueueEvent(new CloseConnectionsEvent());
            }
        }

        /// <summary>
        /// The event <see cref="ProcessConnectionsClosed(CloseConnectionsEvent)"/>
        /// closes the idle connections and moves the engine to the closed state ...
        /// </summary>
        private void ProcessConnectionsClosed(CloseConnectionsEvent e)
        {
            if (State is ClosingNotMounted)
            {
                // The finally sets Closed even when a VdbClose throws; that exception still leaves
                // the handler afterwards.
                try { CloseIdleConnections(); } finally { SetState(new Closed()); }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// The method <see cref="AllocateConnection"/> creates a <see cref="LogicalConnection"/>
        /// instance when connecting, reusing an idle handle when one is available ...
        /// </summary>
        protected sealed override LogicalConnection AllocateConnection()
        {
            LogicalConnection result;

            lock (_conlock)
            {
                if (0 < _idleconnections.Count)
                {
                    // A reused handle gets a fresh VdbLogicalConnection, but CatalogPending is not
                    // set on this path.
                    IntPtr handle = _idleconnections.Dequeue();
                    result = new VdbLogicalConnection(this, handle);
                }
                else
                {
                    // While Closing, idle handles can still be handed out, but no new native
                    // handle is opened.
                    if (State is Closing)
                        throw new InvalidOperationException($"E2851-09: VDB cannot create new connection in state [{State}].");
                    
                    result = CreateNewConnection();
                }
                _activeconnections.Add(result);
            }
            return result;
        }

        /// <summary>
        /// The method <see cref="ValidateConnection(object)"/> validates the connection argument ...
        /// </summary>
        protected sealed override LogicalConnection ValidateConnection(object argument)
        {
            LogicalConnection cc;

            // A null argument is passed through as null, and any other non-LogicalConnection type
            // is rejected.
            if (argument is LogicalConnection lc)
                cc = lc;
            else if (argument is null) 
                cc = null;
            else throw new ArgumentException("E4410-06: connection argument not accepted.");

            return cc;
        }

        /// <summary>
        /// The method <see cref="ReleaseConnection(LogicalConnection)"/> validates and releases
        /// the connection argument ...
        /// </summary>
        protected sealed override void ReleaseConnection(LogicalConnection argument)
        {
            lock (_conlock)
            {
                if (argument is VdbLogicalConnection connection)
                {
                    _activeconnections.Remove(connection);

                    // Release zeroes Handle after this call returns, so a second Release of the
                    // same object arrives here with IntPtr.Zero and only logs a warning.
                    if (connection.Handle != IntPtr.Zero)
                    {
                        // A handle that is already idle is reported through RuntimeChecking.Check
                        // before it is enqueued.
                        if (_idleconnections.Contains(connection.Handle))
                        {
                            RuntimeChecking.Check(false, "E4414-18: handle was already closed.");
                        }
                        _idleconnections.Enqueue(connection.Handle);
                    }
                    else Warning($"W2124-21: SOLDATRA handle [{connection}] was released more than once.");
                }
                else
                {   // Should never occur; relates to calling application ...
                    Warning($"W4410-07: logical connection argument [{argument}] was not accepted.");
                }
            }
        }

        /// <summary>
        /// The method <see cref="CloseIdleConnections"/> ...
        /// </summary>
        private void CloseIdleConnections()
        {
            IntPtr[] handles;
            lock (_conlock)
            {
                // Copying and clearing under the lock means the native close calls below run
                // without holding _conlock.
                handles = _idleconnections.ToArray();
                _idleconnections.Clear();
            }
            Exception? first = null;
            foreach (var h in handles)
            {
                try
                {
                    VirtualMachine.VdbClose(h); // Might throw when VDB connection closed ...
                }
                catch (Exception ex)
                {
                    // Closing continues after a failure and only the first exception is kept. For
                    // example, with three handles where the second and third throw, all three
                    // closes are attempted and the second's exception is rethrown.
                    first ??= ex;
                }
            }
            // ExceptionDispatchInfo rethrows with the original stack trace intact.
            if (first != null) ExceptionDispatchInfo.Capture(first).Throw();
        }

        protected sealed override void UseCatalog(LogicalConnection lc)
        {
            var result = new EngineExecuteResult();
            var dtd = new BlockDeviceContainerParameters
            {
                BlockDeviceDriver = BlockDeviceDriver,
                FilesDirectory = FilesDirectory
            };
            var external = BlockDeviceManager.MapDirectory(dtd);
            var opcode = Op.Catalog.CatalogOpen.Create(external, CatalogName);

            // The CatalogOpen command is written and its reply read on the same connection; the
            // local result is not returned to the caller.
            WriteCommand(lc, ConvertToCommandCode(opcode));
            ReadResult(lc, result);
        }

        private LogicalConnection CreateNewConnection()
        {
            LogicalConnection lc;
            // A missing native library surfaces here as DllNotFoundException and is rethrown as
            // DatabaseLibraryUnavailableException.
            try
            {
                var code = VirtualMachine.VdbOpen(out var handle);

                // A non-zero VdbOpen status becomes an APIStatusException that carries the code
                // and the call name.
                if (code != 0) throw new APIStatusException(code, nameof(VirtualMachine.VdbOpen));

                lc = new VdbLogicalConnection(this, handle);

                // Only connections created in Opened or SchemaWait, with a catalog name set, are
                // flagged; those opened during earlier states are not.
                if ((State is Opened || State is SchemaWait) && CatalogName != null)
                {   // RE-OPEN A CATALOG WHEN CONNECTIONS ARE CREATED AFTER OPENING ...
                    lc.CatalogPending = true;
                }
            }
            catch (DllNotFoundException ex) { throw new DatabaseLibraryUnavailableException("E5113-11: database library unavailable.", ex); }
            return lc;
        }
    }


}
