using System;
using System.Threading;
using Common;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Namespaces;

namespace DORLERIA.Synchronizers
{
    /// <summary>
    /// Pull side: a three-value sub-state ensures only one fetch task runs at a time and that
    /// notifications during a fetch cause exactly one re-pull.
    /// </summary>
    public abstract class Synchronizer02Pull
        :
        Synchronizer01State
    {
        /// <summary>
        /// Pull pointer.
        /// </summary>
        private object _fetchpointer;

        /// <summary>
        /// Current pull state.
        /// </summary>
        private PullState _pullstate;

        /// <summary>
        /// Current changeset pull counter.
        /// </summary>
        private long _pullcounter;

        /// <summary>
        /// Change-set counter.
        /// </summary>
        public override long PullCounter
        {
            get
            {
                return this._pullcounter;
            }// get
        }// PullCounter

        /// <summary>
        /// Access to state.
        /// </summary>
        protected override sealed PullState SPull
        {
            get
            {
                return this._pullstate;
            }// get
        }// SPull

        /// <summary>
        /// Handle event by trigger a state machine state change.
        /// </summary>
        /// <param name="e"></param>
        protected override void ProcessPullInitiate(
            PullInitiateEvent e
            )
        {
            switch (this._pullstate)
            {
                // Inactive starts a fetch; Working marks one more fetch as needed; Again ignores
                // further requests because one is already pending.
                case PullState.Inactive:
                    {
                        this.SetPullState(
                            PullState.Working
                            );
                        break;
                    }

                case PullState.Working:
                    {
                        this.SetPullState(
                            PullState.Again
                            );
                        break;
                    }

                default:
                    {
                        // nothing...
                        break;
                    }// default

            }// switch

        }// ProcessPullInitiate

        /// <summary>
        /// Handle event by trigger a state machine state change.
        /// </summary>
        protected override void OnPullCompleted(
            )
        {
            base.OnPullCompleted();

            switch (this.SPull)
            {
                case PullState.Working:
                    {
                        this.SetPullState(
                            PullState.Inactive
                            );
                        break;
                    }

                // Again restarts the fetch directly, because going to Working from Again runs the
                // entry action below.
                case PullState.Again:
                    {
                        this.SetPullState(
                            PullState.Working
                            );
                        break;
                    }

                default:
                    {
                        // nothing...
                        break;
                    }// default

            }// switch

        }// OnPullCompleted

        /// <summary>
        /// Handle event by trigger a state machine state change.
        /// </summary>
        /// <param name="snew"></param>
        private void SetPullState(
            PullState snew
            )
        {
            var sold = this._pullstate;
            // Setting the same state is a no-op, so Working is never entered twice and never
            // starts a second task.
            if (sold == snew) return;

            //------------------------------------
            // trace state
            if (this.ShowState)
            {
                Log.Highlight(
                    "[{0,-30}] pulls [{1,-40}] ====> [{2}]",
                    this,
                    this._pullstate,
                    snew
                    );
            }// if

            this._pullstate = snew;

            //------------------------------------
            // enter state action [snew]
            //------------------------------------
            switch (this._pullstate)
            {
                case PullState.Working:
                    {
                        // run the pull work
                        new System.Threading.Tasks.Task(this.PullWork).Start();
                        break;
                    }

                default:
                    {
                        break;
                    }// default

            }// switch

        }// SetPullState

        /// <summary>
        /// Check local namespace changes.
        /// </summary>
        private void PullWork(
            )
        {
            try
            {
                // pull any source changes
                this.PullSourceChanges();

                // signal back work is completed
                this.QueueEvent(
                    new PullCompletedEvent()
                    );

            }// try
            catch (Exception x)
            {
                // A failed fetch queues an error and then a completion, so the sub-state leaves
                // Working and later pull requests start a new fetch.
                this.QueueEvent(
                    new ErrorEvent(x)
                    );
                this.QueueEvent(
                    new PullCompletedEvent()
                    );

            }// catch

        }// PullWork

        /// <summary>
        /// Check each changeset of source store for installation
        /// in our local cache.
        /// </summary>
        private void PullSourceChanges()
        {
            this.ValidateNotInEventProcessing();

            var fp = this._fetchpointer;

            this.Trace(
                "pull changes {0} ...",
                fp ?? "initial"
                );

            // The store moves fp past what it returns; a null pointer means a fetch from the
            // beginning.
            var css = this.Store.Fetch(
                ref fp
                );

            var n = 0;
            foreach (var cs in css)
            {
                // check if this changeset has already been restored
                if (this.ShouldChangeSetBeInstalled(cs))
                {
                    // store an altered copy of the changeset
                    this.InstallChangeSet(cs);
                }// if

                // increment on each change
                Interlocked.Increment(
                    ref this._pullcounter
                    );
                // account for changes
                n++; 
            }// foreach

            // The pointer is saved only after all change sets were handled, so a fetch that throws
            // midway is fetched again from the old pointer.
            if (this._fetchpointer != fp)
            {
                this._fetchpointer = fp; 
                this.Trace(
                    "pull changes {0} completed {1} change-sets.",
                    fp,
                    n
                    );
            }
            else
            {
                this.Trace(
                    "pull changes did not receive any change-sets."
                    );
            }// else
        }// PullSourceChanges

    }// class
}// namespace
