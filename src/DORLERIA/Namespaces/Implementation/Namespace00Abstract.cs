/*
 * Defines the shared vocabulary for a namespace: its lifecycle states (Initial and Loading as
 * opening states, then Ready, Closing and Final), the event types that drive it, and the contract
 * a transfer block keeps. It also provides trace switches, logging helpers and overridable hooks
 * for subclasses. Namespace01State feeds these events into a state machine and moves between the
 * states. An OutstandingBlockEvent registers itself with its block as soon as it is built. Its
 * block keeps track of it until Release is called, and Count and Bytes report that block's totals.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Diagnostics;
using DORLERIA.Interfaces;
using DORLERIA.Streams;

using Common;

using Newtonsoft.Json.Linq;

namespace DORLERIA.Namespaces.Implementation
{
    public abstract partial class Namespace00Abstract: DORLERIA.Namespaces.Namespace
    {
        protected Namespace00Abstract()
        {
        }

        /// <summary>
        /// ToString returns the runtime type name, so logs show states as "Initial", "Ready" and so
        /// on without per-state overrides.
        /// </summary>
        protected abstract class StateBase
        {
            public override string ToString()
            {
                return this.GetType().Name;
            }
        }

        /// <summary>
        /// Marks the states in which attribute changes (interchange bindings) are applied at once.
        /// </summary>
        protected interface IAcceptAttributes
        {
        }

        /// <summary>
        /// Initial, Loading and Ready implement IAcceptAttributes; Closing and Final do not, so
        /// type checks against the marker separate them.
        /// </summary>
        protected abstract class OpeningState: StateBase, IAcceptAttributes
        {
        }
        protected sealed class Initial: OpeningState
        {
        }
        /// <summary>
        /// Loading is not sealed, and state checks elsewhere use "is", so a subclass of Loading is
        /// still treated as an opening state.
        /// </summary>
        protected class Loading: OpeningState
        {
        }

        protected class Ready: StateBase, IAcceptAttributes
        {
        }

        protected sealed class Closing: StateBase
        {
        }

        protected sealed class Final: StateBase
        {
        }

        protected abstract class NamespaceEvent
        {
            public override string ToString() => this.GetType().Name;
        }

        protected abstract class NamespaceWaitableEvent: WaitableEvent
        {
            public override string ToString() => this.GetType().Name;
        }

        protected abstract class BlockEvent: NamespaceEvent
        {
            public readonly ITransferState Block;
            public BlockEvent(ITransferState block)
            {
                this.Block = block;
            }
        }

        protected abstract class OutstandingBlockEvent: BlockEvent
        {
            /// <summary>
            /// AddOutstanding receives this event before any derived constructor body has run, so
            /// derived fields are still at their defaults at that moment.
            /// </summary>
            public OutstandingBlockEvent(ITransferState block)
                : base(block)
            {
                block.AddOutstanding(this);
            }

            public abstract long ContentBytes
            {
                get;
            }
        }

        protected class BlockStartEvent: NamespaceWaitableEvent
        {
            public readonly IWriteContextRoot Write;
            public BlockStartEvent(IWriteContextRoot write) 
            {
                this.Write = write;
            }
            /// <summary>
            /// The null-conditional means a write with no input change set prints as
            /// "BlockStartEvent()".
            /// </summary>
            public override string ToString() => $"{this.GetType().Name}({this.Write.InputChangeSet?.ToString()})";
        }

        protected class BlockCompleteEvent: NamespaceEvent
        {
            public readonly ITransferState Block;            

            public BlockCompleteEvent(ITransferState block)
            {
                this.Block = block;
            }
        }


        /// <summary>
        /// The counters are writable fields rather than constructor arguments, so they can be
        /// filled in on the queued instance after it is created.
        /// </summary>
        protected class InquiryTransferStatusEvent: NamespaceWaitableEvent
        {
            public int ActiveBlocks;
            public int ActiveItems;
            public long ActiveBytes;
        }
        
        protected class AttributeInsertEvent: NamespaceWaitableEvent
        {
            public readonly NamespaceEventArgs Args;
            /// <summary>
            /// Forwards to Args on every read, so it reflects whatever change the arguments hold.
            /// </summary>
            public Change Change => this.Args.Change;
            public AttributeInsertEvent(NamespaceEventArgs args)
            {
                this.Args = args;
            }
        }

        protected class ErrorEvent: NamespaceEvent
        {
            public readonly Exception Error;
            public ErrorEvent(Exception error)
            {
                this.Error = error;
            }
        }

        protected class ShutdownEvent: NamespaceEvent
        {
        }

        protected class CloseEvent : NamespaceEvent
        {
        }

        protected class ValidateUnloadEvent : NamespaceEvent
        {
        }


        /// <summary>
        /// AddOutstanding and Release are meant to be paired for each OutstandingBlockEvent; errors
        /// are collected through AddError and exposed through HasErrors and Errors.
        /// </summary>
        protected interface ITransferState
        {
            bool HasErrors { get; }
            BlockStartEvent E { get; }
            IEnumerable<Exception> Errors { get; }
            int Count { get; }
            long Bytes { get; }

            void AddOutstanding(OutstandingBlockEvent what);
            void AddError(Exception error);
            void Release(OutstandingBlockEvent what);
        }

        public abstract long CompletedCount
        {
            get;
        }

        public abstract long InsertedCount
        {
            get;
        }

        public abstract Object Repository
        {
            get;
            set;
        }

        /// <summary>
        /// Each switch queries ClassTrace on every access, so toggling a trace flag takes effect
        /// without restarting; the switches that return false stay off unless a subclass overrides
        /// them.
        /// </summary>
        protected virtual bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(NamespaceEventsTraceFlag));
        protected virtual bool ShowState => ClassTrace.IsTraceEnabled(typeof(NamespaceStateTraceFlag));
        protected virtual bool ShowIO => ClassTrace.IsTraceEnabled(typeof(NamespaceContentIOTraceFlag));
        protected virtual bool ShowStreamTransfer => ClassTrace.IsTraceEnabled(typeof(NamespaceStreamTransferTraceFlag));
        protected virtual bool ShowChangeSet => ClassTrace.IsTraceEnabled(typeof(NamespaceChangeSetTraceFlag));
        protected virtual bool ShowContentWriting => false;
        protected virtual bool ShowPolicies => ClassTrace.IsTraceEnabled(typeof(NamespaceRetentionPolicyTraceFlag));
        protected virtual bool ShowNotifications => ClassTrace.IsTraceEnabled(typeof(NamespaceNotificationsTraceFlag));
        protected virtual bool ShowSynchronization => false;
        protected virtual bool ShowAttributes => false;
        protected virtual bool ShowStorage => false;
        protected virtual bool ShowWarnings => ClassTrace.IsTraceEnabled(typeof(NamespaceWarningsTraceFlag));

        /// <summary>
        /// Shortcut that logs at debug severity and builds no log entry when the condition is
        /// false.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
                if (condition)
                {
                    this.Trace(condition, LogSeverity.debug, message, data);
                }
        }
        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
                if (condition)
                {
                    // The doubled braces escape the interpolation, so the literal "[{0,-30}] {1}"
                    // reaches the logger; the namespace is left-aligned in a 30-character column,
                    // then the message follows.
                    Log.Create(severity).WithHeader($"[{{0,-30}}] {{1}}", this, message).WithData(data).Submit();
                }
        }

        /// <summary>
        /// Unconditional form: always submits a warning-severity entry.
        /// </summary>
        protected void Warning(string message, params object[] data)
        {
            this.Trace(true, LogSeverity.warning, message, data);
        }
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            {
                this.Trace(condition, LogSeverity.warning, message, data);
            }
        }

        /// <summary>
        /// Default is identity; an override may return a different change set, which callers would
        /// then use in place of the input.
        /// </summary>
        protected virtual ChangeSet OnChangeSetInserted(ChangeSet cset) => cset;
        protected virtual void OnChangeSetCompleted(ChangeSet cset)
        {
        }

        protected virtual void OnAttributeInsert(NamespaceEventArgs e)
        {
        }

        protected virtual void OnApplyAttributeInsert(AttributeInsertEvent e)
        {
        }

        protected virtual void OnAttributeDelete(NamespaceEventArgs e)
        {
        }

        protected abstract IStreamContent WriteContent(Stream stream, IStreamContent original, Object destination, ITransferContext tc, IDirectedStreamContent directed);
        protected abstract Stream ReadContent(IStreamContent original, Object source);

        protected abstract void ProcessShutdown(ShutdownEvent e);
        protected abstract void ProcessClose(CloseEvent e);

        protected virtual void OnClose()
        {
        }

        /// <summary>
        /// Returning false keeps the namespace in Closing instead of moving to Final; the default
        /// allows unloading at once.
        /// </summary>
        protected virtual bool OnCanUnload(List<string> reasons) => true;

        protected virtual void OnFinal()
        {
        }

        /// <summary>
        /// A public const is copied into referencing assemblies at compile time, so changing it
        /// requires rebuilding them.
        /// </summary>
        public const int MaximumTransferParallelism = 1;
    }
}
