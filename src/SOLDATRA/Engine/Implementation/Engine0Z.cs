using System;
using System.Diagnostics;
using System.Threading.Tasks;

using Common;

using SOLDATRA.BlockDevices;
using SOLDATRA.BlockDevices.Data;
using SOLDATRA.Exceptions;
using SOLDATRA.Interfaces;
using SOLDATRA.Language;
using SOLDATRA.Parser;
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Engine.Implementation
{
    /// <summary>
    /// The <see cref="Engine0Z"/> class defines the exposed behavior of data
    /// <see cref="IDataEngine"/> processors connected to this API library ...
    /// </summary>
    internal abstract class Engine0Z : Engine07Credentials
    {
        /// <summary>
        /// <see cref="Engine0Z.Open"/> creates a connection instance.
        /// </summary>
        public sealed override void Open() => QueueEvent(new OpenEvent()).WaitAndValidate();

        /// <summary>
        /// The <see cref="Engine0Z.Close"/> removes an active connection instance.
        /// </summary>
        public sealed override void Close() => QueueEvent(new CloseEvent()).WaitAndValidate();

        /// <summary>
        /// Blocks while the engine processes an <see cref="ExecuteEvent"/> (which results in hopping to
        /// an execution context). Might return after the result has arrived.
        /// </summary>
        public sealed override IDataEngineResult Execute(object argument, EngineExecuteOptions options = null)
        {
            ValidateEventProcessing(false);

            // The connection is only traced here; it travels in the options to the execute event.
            if (options?.LogicalConnection is LogicalConnection conx)
            {
                Trace(Verbose, $"M4410-20: using [{conx}] for execute [{argument}]");
            }
            // SQL text is first compiled through a ParseSQLEvent, and the compiled result is what
            // is executed.
            if (argument is string text)
            {
                var p = QueueEvent(new ParseSQLEvent(text, null, null)).WaitAndValidate();
                argument = p.Result;
            }
            var e = QueueEvent(CreateExecuteEvent(argument, options))
                .WaitAndValidate();

            // Disposition 1 means the engine only reserved the slot; the command then runs on the
            // calling thread.
            if (e.Disposition == 1 /*Task*/)
            {   // The execute task runs on the calling thread ...
                ExecuteTask(e);
            }
            else
            {   // NOTE the event has been completed by another thread and is no longer synchronized to the
                // executor thread ...
            }

            // A missing result is turned into an error instead of returning null.
            var result = e.Result ?? throw new InvalidOperationException("E4242-02: execute did not return a result.");
            if (result.Error != null)
            {
                throw result.Error;
            }
            return result;
        }



        /// <summary>
        /// The method <see cref="ExecuteCatalogAction(Action{ICatalog})"/> blocks while a catalog
        /// action is applied to a catalog.
        /// </summary>
        protected void ExecuteCatalogAction(Action<ICatalog> action)
        {
            ValidateEventProcessing(false);

            QueueEvent(new CatalogActionEvent(action)).WaitAndValidate();
        }

        /// <summary>
        /// Constructs a new <see cref="Engine0Z"/> instance. ...
        /// </summary>
        protected Engine0Z() : base()
        {
        }
    }

}
