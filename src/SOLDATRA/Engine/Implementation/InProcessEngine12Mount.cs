using System;

using Common;

using SOLDATRA.Exceptions;

namespace SOLDATRA.Engine.Implementation
{
    internal abstract class InProcessEngine12Mount : InProcessEngine11Handles
    {        
        protected InProcessEngine12Mount()
        {
            AddHandler<InitialMountEvent>(ProcessInitialMount);
            AddHandler<FinalUnmountEvent>(ProcessFinalUnmount);
        }

        protected override bool ValidateSchemaPresent(ValidateSchemaEvent evalidate)
        {
            var eexecute = CreateExecuteEvent(
                new Op.Schema.SchemaRead(), null, true, schemaread: true);
            eexecute.OnComplete += (sender, u) =>
            {
                QueueEvent(new SchemaReceivedEvent(eexecute, evalidate));
            };
            QueueEvent(eexecute);
            // Always returns false, so validation completes only after the queued schema read
            // finishes.
            return false;
        }

        /// <summary>
        /// The method <see cref="ProcessInitialMount(InitialMountEvent)"/> handles the <see cref="InitialMountEvent"/>;
        /// it warns that an error occurred during the process and posts the <see cref="ErrorEvent"/>. Otherwise,
        /// if the engine is connecting then the engine receives a <see cref="ConnectCompleteEvent"/> ...
        /// </summary>
        private void ProcessInitialMount(InitialMountEvent e)
        {
            if (e.Error is Exception error)
            {
                // A failed mount is both logged as a warning and posted as an error.
                Warning("W2124-20: SOLDATRA catalog " + CatalogName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " initial mount failed:", error);
                
                QueueEvent(new ErrorEvent(error));
            }
            else if (State is Connecting)
            {
                QueueEvent(new ConnectCompleteEvent());
            }
        }

        private void ProcessFinalUnmount(FinalUnmountEvent e)
        {
            // The unmount moves ClosingUnMount to ClosingNotMounted, which then closes the idle
            // connections.
            if (State is ClosingUnMount)
            {
                SetState(new ClosingNotMounted());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }
    }

}
