/*
 * Answers CheckInstallationEvent by chaining onto LibraryInstaller.Status. The continuation copies
 * the task result into the event and completes the event with any task exception.
 */
using Common;
using SOLDATRA.Engine;
using SOLDATRA.Engine.Implementation;
using System;
using static SOLDATRA.Engine.Implementation.Engine00Abstract;

namespace SOLDATRA.Engine.Implementation
{
    internal abstract class InProcessEngine15Installation : InProcessEngine13VDB
    {
        public InProcessEngine15Installation()
        {
            AddHandler<CheckInstallationEvent>(ProcessingCheckInstallation);
        }

        /// <summary>
        /// The event is completed exactly once: by the continuation when scheduling succeeds, or
        /// directly with the caught error when scheduling throws.
        /// </summary>
        private void ProcessingCheckInstallation(CheckInstallationEvent e)
        {
            bool isexecuted = false;
            Exception error = null;

            try
            {
                LibraryInstaller.Status.ContinueWith(
                    t => 
                    {
                        // Result is read only when the task has no exception, since reading it
                        // from a faulted task throws.
                        if (t.Exception == null)
                            e.Status = t.Result;
                            
                        e.Complete(t.Exception);
                    });

                isexecuted = true;
            }
            catch(Exception err) { error = err; }

            if (!isexecuted)
                e.Complete(error);
        }
    }
}
