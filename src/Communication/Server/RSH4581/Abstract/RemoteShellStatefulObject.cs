using System;
using Common.Stateful;

namespace Communication.Server.RSH4581.Abstract
{
    public abstract class RemoteShellStatefulObject : StatefulObject
    {
        protected RemoteShellStatefulObject() : base() { }

        /// <summary>
        /// Shared states and events used by both server and session state machines.
        /// </summary>
        protected class Running : StateBase
        {
            public Running() { }
        }

        protected class Failed : StateBase
        {
            public Exception Error { get; }

            public Failed(Exception error)
            {
                Error = error;
            }
        }

        protected class ErrorEvent : EventBase
        {
            public readonly Exception Error;

            public ErrorEvent(Exception ex)
            {
                this.Error = ex;
            }

            /// <summary>
            /// Adds the exception type name to the event's text, e.g. "...(IOException)".
            /// </summary>
            public override string ToString() => base.ToString() + "(" + Error.GetType().Name + ")";
        }
        protected class DisposeEvent : EventBase
        {
            public DisposeEvent() : base() { }
        }
    }
}
