/*
 * Base for engine connections: each one gets a process-wide ID from a shared counter and collects
 * result messages in the order they arrive, while subclasses define Release.
 */
using System.Collections.Generic;
using System.Threading;
using Common;
using SOLDATRA.Interfaces;

namespace SOLDATRA.Engine
{
    internal abstract class LogicalConnection
    {
        readonly Queue<EngineMessage> _messages;
        protected readonly int _id;
        private static int _lcseed;

        public abstract void Release();

        public int ID { get => _id; }

        public IEnumerable<EngineMessage> Messages { get => _messages; }

        public bool CatalogPending { get; set; }

        protected LogicalConnection()
        {
            this._messages = new Queue<EngineMessage>();
            // Interlocked keeps IDs distinct when connections are created on several threads; the
            // first connection gets 1, the next 2.
            this._id = Interlocked.Increment(ref _lcseed);
        }

        public override string ToString()
        {
            return "DBLC(" + this._id + ")";
        }

        public void AddResultMessage( EngineMessageKind kind, string messagetext )
        {
            this._messages.Enqueue(new EngineMessage(kind, messagetext));
        }
    }
}
