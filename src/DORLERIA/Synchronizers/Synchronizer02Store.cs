using System;
using System.Linq;
using System.Collections.Generic;
using Common;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Namespaces;

namespace DORLERIA.Synchronizers
{
    /// <summary>
    /// Push side: batches local change sets into one aggregate, and records every ID it publishes
    /// so the pull side does not install its own change sets again.
    /// </summary>
    public abstract class Synchronizer02Store
        :
        Synchronizer02Pull
    {
        #region FIELDS

        /// <summary>
        /// Identify changeset to be aggregated.
        /// Access to this is only from the command thread.
        /// </summary>
        private ChangeSet _aggregatecs;

        /// <summary>
        /// Identify changesets that are stored.
        /// </summary>
        private HashSet<string> _stored;

        #endregion
        #region CREATION

        /// <summary>
        /// Create the class.
        /// </summary>
        protected Synchronizer02Store()
        {
            // The set is shared with the pull task through ShouldChangeSetBeInstalled, so every
            // access locks on the set itself.
            this._stored = new HashSet<string>();

            this.AddHandler<PushEvent>(ProcessPush);
            this.AddHandler<FlushAggregateEvent>(ProcessFlushAggregate);

        }// Synchronizer

        #endregion
        #region STATE TRANSIENTS

        /// <summary>
        /// First time load.
        /// </summary>
        protected override void OnEnterLoading()
        {
            base.OnEnterLoading();

            // Notifications are bound before the first pull so a change made during loading still
            // queues a follow-up pull.
            this.RegisterNamespaceEvents();

            // get the first pull cycle started
            this.QueueEvent(new PullInitiateEvent());

        } // OnEnterLoading

        /// <summary>
        /// Determine if changeset should be installed.
        /// </summary>
        /// <param name="cset"></param>
        /// <returns></returns>
        protected override bool ShouldChangeSetBeInstalled(
            ChangeSet cset
            )
        {
            // Called from the pull task while the event loop may be adding IDs in StoreChangeSet.
            lock(this._stored)
            {
                return !this._stored.Contains(
                        cset.ID
                        );
            }// lock

        }// ShouldChangeSetBeInstalled

        /// <summary>
        /// On shutdown.
        /// </summary>
        protected override void OnEnterStopping()
        {
            // Flushing here, instead of waiting for the timer, publishes any pending aggregate
            // before shutdown; the flush handler then queues the DisposeEvent.
            base.OnEnterStopping();

            // enqueue an aggregate flush
            this.QueueEvent(
                new FlushAggregateEvent()
                );

        }// OnEnterStopping

        #endregion
        #region UPSTREAM EVENT HANDLERS

        /// <summary>
        /// Handle push event.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessPush(
            PushEvent e
            )
        {
            var cset = e.CS;

            // registration
            this.TraceChangeSet(
                cset,
                "M2444-55: SYNC change " + DigestFormatter.To20String(cset.ID) + " push ..."
                );

            try
            {
                // ToList runs the iterator now, so the aggregate is updated inside this event even
                // when nothing is returned.
                var csets = this.AggregateChange(cset).ToList();
                foreach (var ready in csets)
                {
                    this.StoreChangeSet(ready);
                }// foreach
            }
            catch (Exception x)
            {
                // A failing change set is logged through ErrorEvent and does not stop the event
                // loop.
                this.QueueEvent(new ErrorEvent(x));
            }// catch

        }// ProcessPush

        /// <summary>
        /// Handle flush aggregate change event.
        /// </summary>
        /// <param name="e"></param>
        private void ProcessFlushAggregate(
            FlushAggregateEvent e
            )
        {
            try 
            {
                // check aggregate ready
                if (this._aggregatecs is ChangeSet aggregate)
                {
                        // clear the cell
                        this._aggregatecs = null;

                        // change is starting here
                        aggregate.Freeze();

                        // clear event
                        this.Scheduler.CancelTimeout(this);

                        // store the change-set
                        this.StoreChangeSet(aggregate);
                }// if

                // Only the flush queued on the way to shutdown moves on to disposal; timer flushes
                // while Running stop here.
                if (this.State is Stopping)
                {
                    this.QueueEvent(new DisposeEvent());
                }// if

            }// try
            catch (Exception x)
            {
                this.QueueEvent(new ErrorEvent(x));

                // A failed flush on the way to shutdown still moves on to disposal.
                if (this.State is Stopping)
                {
                    this.QueueEvent(new DisposeEvent());
                }// if
            }// catch

        }// ProcessFlushAggregate

        /// <summary>
        /// Continue processin of changeset.
        /// </summary>
        /// <param name="tobestored"></param>
        private void StoreChangeSet(
            ChangeSet tobestored
            )
        {
            // validate the change-set at set level
            bool wasadded;
            // Add returns false for an ID already published, so duplicates are warned about rather
            // than sent twice.
            lock(this._stored)
            {
                // see if store will accept and duplicates caused
                wasadded = this._stored.Add(
                    tobestored.ID
                    );
            }// lock

            // The ID is recorded before committing, so a commit or publish that throws still
            // leaves the ID marked as stored.
            if (wasadded)
            {
                // commit it
                tobestored = this.CommitDynamicContent(tobestored);

                // store it
                this.Store.Publish(
                    tobestored,
                    null
                    );

                // register
                this.TraceChangeSet(
                    tobestored,
                    "M2444-05: SYNC change " + DigestFormatter.To20String(tobestored.ID) + " published."
                    );

                return;
            }// if

            this.Warning(
                "W2444-10: SYNC change " + DigestFormatter.To20String(tobestored.ID) + " was already stored."
                );

        }// StoreChangeSet

        /// <summary>
        /// Commit container resident changesets to their
        /// respective containers.
        /// </summary>
        /// <param name="tobestored"></param>
        private ChangeSet CommitDynamicContent(
            ChangeSet tobestored
            )
        {
            // really commit / no turning back
            tobestored = tobestored.Freeze();

            // see if any locators are pending
            if (tobestored.HasPendingWrites(false))
            {
                // check for container support
                if (this.IO is INamespaceWithContainerSupport nwc)
                {
                    // request and put back the changes we could
                    // not store
                    tobestored = nwc.CommitPendingWrites(
                        tobestored
                        );
                }
                else
                {
                    throw new NotSupportedException(
                        "E2465-01: SYNC namespace [" + this.IO + "] does not support container, dynamic locator was not applicable."
                        );
                }// if

                // Checked again after the container commit; any write still pending means the
                // change set cannot be published.
                if (tobestored.HasPendingWrites(true))
                {
                    throw new InvalidOperationException(
                        "E2465-02: SYNC namespace dynamic locator(s) were not commited."
                        );
                }// if

            }// if

            return tobestored;

        }// CommitDynamicContent

        #endregion
        #region CHANGE METHODS

        /// <summary>
        /// Local change (send to disk).
        /// </summary>
        /// <param name="cset"></param>
        private IEnumerable<ChangeSet> AggregateChange(
            ChangeSet cset
            )
        {
            // The aggregate field is only touched on the event loop, so no lock is needed.
            this.ValidateInEventProcessing();

            // check if we should aggregate
            if (
                cset.AllowAggregate
                )
            {
                // combine it
                this._aggregatecs = this.CombineAggregate(
                    this._aggregatecs, cset
                    );

                // register
                this.TraceChangeSet(
                    cset,
                    "M2444-07: SYNC change " + DigestFormatter.To20String(this._aggregatecs.ID) + " aggregated " + DigestFormatter.To20String(cset.ID)
                    );

                // reset the elapse timer to avoid timeout
                this.Scheduler.SetTimeout(
                    this,
                    AggregateFlushInterval,
                    () => this.QueueEvent(
                        new FlushAggregateEvent()
                        )
                    );

            }
            else
            {
                // combine the current into the change
                this._aggregatecs = this.CombineAggregate(
                    this._aggregatecs, cset
                    );

                // special case -- no aggregate is needed
                var combined = this._aggregatecs;
                // A non-aggregatable change also carries any pending aggregate, so earlier changes
                // are published with it in order.
                this._aggregatecs = null;
                yield return combined;

            }// else

        }//AggregateChange

        /// <summary>
        /// Combine the changeset into the aggregatore.
        /// </summary>
        /// <param name="aggregate"></param>
        /// <param name="cset"></param>
        /// <returns></returns>
        private ChangeSet CombineAggregate(
            ChangeSet aggregate,
            ChangeSet cset
            )
        {
            // check if nothing exists
            if (aggregate == null)
            {
                // The aggregate takes its ID, time and author from the first change; later merged
                // change sets keep their elements but lose their own IDs.
                aggregate = ChangeSetFactory.CreateChangeSet(
                    ).WithID(
                        cset.ID
                    ).WithChangeTime(
                        cset.ChangeTime
                    ).WithAuthor(
                        cset.Author
                    );
            }// if

            // add elements to changeset
            foreach (var c in cset.Elements)
            {
                aggregate.AddElement(c);
            }// foreach

            return aggregate;

        }// CombineAggregate

        #endregion
        #region NAMESPACE

        /// <summary>
        /// Handle local events.
        /// </summary>
        /// <param name="cset"></param>
        public override void Push(
            ChangeSet cset
            )
        {
            // Change sets whose source is this store are pulled ones and are not pushed back.
            if (cset.Source != this.Store)
            {
                this.QueueEvent(
                    new PushEvent(cset)
                    );
                return;
            }// if

        }// Push

        #endregion
    }// class
}// namespace
