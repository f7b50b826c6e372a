using DORLERIA.Collections.Data;
using DORLERIA.Security;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using DORLERIA.Publications.Data;
using DORLERIA.Serialization;
using System.Threading.Tasks;
using DORLERIA.Manifest;
using DORLERIA.Diagnostics;
using System.IO;
using DORLERIA.Interfaces;
using DORLERIA.Collections;
using DORLERIA.Publications;

namespace DORLERIA.Messages
{
    /// <summary>
    /// The spooler is responsible for receiving and storing inbound messages.  It picks
    /// up messages from the various channels and applies necessary filtering.  The
    /// message dataset will hold the result.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The message spooler is instanciated and installed into the collection manager
    /// at startup.  Global settings regarding how to poll repositories will determine
    /// how and what content comes into the spool.
    /// </para>
    /// <list type="bullet">
    /// <item>
    /// Fetch starts the retrieve loop based on the search engine and repository.  This
    /// API is basically analogous to a connect operation.
    /// </item>
    /// <item>
    /// Read is sent to obtain a page of messages.  This API is basically analogous to
    /// a select operation.
    /// </item>
    /// </list>
    /// </remarks>
    internal class MessageSpooler: DataSetMapper<MessageDataSet>, IMessageSpooler, IDisposable, IMessageSpoolerToEntry
    { 
        #region Private

        private readonly Dictionary<string, MessageChannelEntry> _channels;
        private readonly Lazy<ICertificateResolver> _resolver;
        private readonly Lazy<IFileAccessor> _accessor;

        #endregion Private

        #region Construction

        /// <summary>
        /// Construct a message spooler instance.
        /// </summary>
        /// <param name="collections">Collection manager to manage use of local storage.</param>
        public MessageSpooler(ICollectionManager collections)
        {
            // Accessor and resolver are created lazily, on first use, so nothing touches the
            // collection manager's storage during construction.
            this.Collections = collections ?? throw new ArgumentNullException(nameof(collections));

            this._channels = new Dictionary<string, MessageChannelEntry>();
            this._resolver = new Lazy<ICertificateResolver>(this.ValidateCertificateResolver);
            this._accessor = new Lazy<IFileAccessor>(this.ValidateAccessor);

            // User requests run through ProcessUserRequest with a work function that returns false
            // while a channel read is still pending.
            this.AddHandler<ReadEvent>(e => this.ProcessUserRequest(e, this.ReadWork));
            this.AddHandler<GetMessageEvent>(e => this.ProcessUserRequest(e, this.GetMessageWork));
            this.AddHandler<FetchEvent>(e => this.ProcessUserRequest(e, this.FetchWork));

            this.AddHandler<SearchResultEvent>(this.ProcessSearchResult);
            this.AddHandler<ChannelRegisterEvent>(this.ProcessChannelRegister);
            this.AddHandler<CaptureEvent>(this.ProcessCapture);
            this.AddHandler<NotifyEvent>(this.ProcessNotify);
            this.AddHandler<ClearEvent>(this.ProcessClear);
        }

        #endregion Construction

        #region Properties

        /// <summary>
        /// Gets the accessor used to read/write the collection file within the collection manager.
        /// </summary>
        public sealed override IFileAccessor Accessor => this._accessor.Value;

        /// <summary>
        /// Gets the collection manager associated with this object.
        /// </summary>
        protected ICollectionManager Collections { get; }

        /// <summary>
        /// Gets the domain used to synchronize access to the collection.
        /// </summary>
        protected LockDomain Domain => LockDomain.Local;

        /// <summary>
        /// Gets the relative name of the file within the collection.
        /// </summary>
        public string FileName => "/@/messages/mds.xml";

        /// <summary>
        /// Gets the message table.
        /// </summary>
        /// <remarks>
        /// In concept, the message table is available at compile time.  However, there is a
        /// dependency upon the collection manager to set up the message spooler.  For this
        /// reason, the message spooler might not exist until runtime while the use of messages
        /// depends upon the message spooler to activate.  To get around the issue, the message
        /// spooler does not initialize the dataset until after activate.   And the Messages
        /// table property is not available until after initialization.
        /// </remarks>
        public Tables.MessageTable Messages => DS.Messages;

        /// <summary>
        /// Gets the certificate resolver used by this instance.
        /// </summary>
        protected ICertificateResolver Resolver => this._resolver.Value;

        ICertificateResolver IMessageSpoolerToEntry.Resolver => this.Resolver;

        /// <summary>
        /// Gets the default security context.
        /// </summary>
        protected global::Security.Context.ISecurityContext Security => this.Collections.DefaultSecurity;

        /// <summary>
        /// Gets true if verbose tracing has been enabled.
        /// </summary>
        protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(MessageSpoolerVerboseTraceFlag));

        /// <summary>
        /// Gets true if tracing has been enabled to show state-machine events.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is required for diagnosing application behavior.
        /// </para>
        /// </remarks>
        protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(MessageSpoolerEventsTraceFlag));

        /// <summary>
        /// Gets true if tracing has been enabled to show state-machine transition states.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is required for diagnosing application behavior.
        /// </para>
        /// </remarks>
        protected override bool ShowState => base.ShowState || ClassTrace.IsTraceEnabled(typeof(MessageSpoolerStateTraceFlag));

        #endregion Properties

        #region Helpers

        /// <summary>
        /// Check that the condition is met.
        /// </summary>
        /// <param name="condition">Condition tested.</param>
        /// <param name="message">Exceptions message text.</param>
        /// <exception cref="ApplicationException">Exception thrown.</exception>
        protected void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new ApplicationException(message);
            }
        }

        private IFileAccessor ValidateAccessor()
        {
            return new SynchronizedFileAccessor(this.Collections, this.FileName, this.Domain);
        }

        /// <summary>
        /// Validate the certificate resolver object.
        /// </summary>
        /// <returns>The certificate resolver-</returns>
        private ICertificateResolver ValidateCertificateResolver()
        {
            return new DORLERIACertificateResolver(this.Collections);
        }

        /// <summary>
        /// Create a new DataSet.
        /// </summary>
        /// <returns>The new dataset instance.</returns>
        protected override MessageDataSet CreateDataSet()
        {
            return new MessageDataSet();
        }

        /// <summary>
        /// Validate chanel parameters.
        /// </summary>
        /// <param name="result">Supplied parameters.</param>
        /// <returns>Augmented parameters.</returns>
        private ChannelParameters ValidateChannelParameters(ChannelParameters result)
        {
            // Missing repositories default to the collection manager's default repository alone.
            if (result.Repositories == null)
            {
                result.Repositories = new List<IRepositoryLocator>();
                result.Repositories.Add(this.Collections.DefaultRepository);
            }

            this.Check(result.Repositories != null, "E4530-10: repository required.");
            this.Check(result.Security != null, "E4530-11: security required.");

            return result;
        }

        #endregion Helpers

        #region IMessageSpooler

        /// <summary>
        /// Dispose the spooler.
        /// </summary>
        /// <returns>The pending task.</returns>
        Task IMessageSpooler.DisposeAsync()
        {
            // The flag is set before the dispose event is queued, so it is visible while the
            // queued work drains.
            this.WasDisposed = true;
            return this.QueueEvent(new DisposeEvent()).Task;
        }

        /// <summary>
        /// Fetch messages from installed repositories.
        /// </summary>
        /// <param name="p">Parameters that direct work.</param>
        public Task<ChannelStatus> Fetch(ChannelParameters p = null)
        {
            return this.QueueEvent(new FetchEvent(p)).Task;
        }

        /// <summary>
        /// Read available content for the supplied client security context.
        /// </summary>
        /// <param name="p">Information</param>
        public Task<MessageResultCollection> Read(MessageReadingParameters p = null)
        {
            p = p ?? new MessageReadingParameters();
            return this.QueueEvent(new ReadEvent(p)).Task;
        }

        /// <summary>
        /// Get a specific message.
        /// </summary>
        /// <param name="pid">Publication identifier.</param>
        public Task<MessageResult> GetMessage(string pid)
        {
            return this.QueueEvent(new GetMessageEvent(pid)).Task;
        }

        public Task Clear() => this.QueueEvent(new ClearEvent()).Task;

        /// <summary>
        /// Save the dataset to the file accessor.
        /// </summary>
        /// <returns>The task triggered.</returns>
        public Task Save()
        {
            return this.QueueEvent(new SaveEvent()).Task;
        }

        /// <summary>
        /// Save to an external stream.
        /// </summary>
        /// <param name="destination">Destination.</param>
        public void SaveTo(Stream destination)
        {
            // This writes the in-memory dataset directly, bypassing the event queue and the
            // synchronized file accessor.
            this.DS.WriteXml(destination);
        }

        #endregion IMessageSpooler

        #region State

        /// <summary>
        /// Complete dataset load.
        /// </summary>
        protected override void OnDataSetLoaded()
        {
            base.OnDataSetLoaded();

            var n = this.DS.Channels.Rows.Count;
            if (0 < n)
            {
                Trace(this.Verbose, $"M4947-05: message spooler is installing {n} channel(s) ...");
                var bindings = from r in this.DS.Channels.Rows.Cast<System.Data.DataRow>()
                               let b = this.DS.Channels.GetBinding(r)
                               select b;

                var reserve = from b in bindings
                              let p = ChannelManager.GetChannelParameters(b, this.Collections.Certificates)
                              select p;
                // The query is materialized first, so the channel rows are enumerated before
                // GetQueueEntry queues events that may change the table.
                var items = reserve.ToArray();

                // Each persisted channel is recreated through GetQueueEntry, which registers it
                // and queues a ChannelRegisterEvent that starts its first read.
                foreach (var item in items)
                {
                    this.GetQueueEntry(item);
                }
            }
            else
            {
                Trace(this.Verbose, "M4947-05: message spooler found no channels to install.");
            }

            // The default channel for the current security context and default repository is
            // always installed after the persisted ones. GetQueueEntry keys on user name and queue
            // identifier, so a persisted channel with the same key is reused rather than added
            // twice.
            var parameters = ChannelManager.GetChannelParameters(this.Security, this.Collections.DefaultRepository, (string)null);
            this.GetQueueEntry(parameters);
        }

        /// <summary>
        /// Start the machine initializing.
        /// </summary>
        private void Initialize()
        {
            if (this.State is Initial)
            {
                this.SetState(new Loading());
            }
        }

        /// <summary>
        /// Handle entry to new state.
        /// </summary>
        /// <param name="snew">New state.</param>
        protected override void OnEnterState(StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Disposing)
            {
                this.OnEnterDisposing();
            }
        }

        /// <summary>
        /// Handle entry to dispose state.
        /// </summary>
        protected virtual async void OnEnterDisposing()
        {
            // The entries are copied first, and DisposeCompletedEvent is queued only after every
            // channel entry has finished disposing.
            var entries = this._channels.Values.ToList();
            var tasks = entries.Select(e => e.DisposeAsync());
            await Task.WhenAll(tasks);
            this.QueueEvent(new DisposeCompletedEvent());
        }

        #endregion State

        #region Event Handlers

        /// <summary>
        /// Handle results of a fetch.
        /// </summary>
        /// <param name="e">Triggering event.</param>
        private void ProcessSearchResult(SearchResultEvent e)
        {
            var shouldDefer = false;
            Exception shouldRaise = null;

            try
            {
                // Headers whose content key is already in the message table are dropped, so a
                // repeated search result adds no duplicate rows.
                var headers = from h in e.SearchResult.Manifests
                              where !this.IsMessagePresent(h)
                              select h;

                var newHeaders = headers.ToList();
                if (0 < newHeaders.Count)
                {
                    // Completion is deferred until conversion finishes, so the caller's task
                    // reflects conversion failures through t.Exception.
                    this.PopulateMessages(newHeaders, e.Entry).ContinueWith(t => e.Complete(t.Exception));
                    shouldDefer = true;
                }

                // The channel binding is recorded whether or not new messages arrived, and the
                // dataset is flagged modified only when the binding was actually added.
                if (this.DS.Channels.AddChannel(e.Entry.GetBinding()))
                {
                    this.QueueEvent(new DataSetModifiedEvent());
                }
            }
            catch (Exception ex)
            {
                shouldRaise = ex;
            }

            // When messages are being populated, completion is handed to the continuation above;
            // otherwise the event completes here, carrying any error caught.
            if (!shouldDefer)
            {
                e.Complete(shouldRaise);
            }
        }

        private void ProcessChannelRegister(ChannelRegisterEvent e)
        {
            // Registration is applied only once the dataset exists; before that the event is
            // reported as unhandled.
            if (this.State is IStateWithDataSet)
            {
                if (this.DS.Channels.AddChannel(e.Entry.GetBinding()))
                {
                    this.QueueEvent(new DataSetModifiedEvent());
                }

                // WasReadInitiated keeps the read from being queued again when this same event is
                // processed more than once.
                if (!e.WasReadInitiated)
                {
                    e.WasReadInitiated = true;
                    e.Entry.EnqueueRead(e);
                }
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Process prepared messages.
        /// </summary>
        /// <param name="e">Capture event.</param>
        private void ProcessCapture(CaptureEvent e)
        {
            if (e.Messages.Length != 0)
            {
                Trace(true, $"M4606-38: capture {e.Messages.Length} message(s) in state [{this.State}] ...");

                var added = new List<MessageResult>();
                foreach (var m in e.Messages)
                {
                    this.DS.Publications.InsertMessage(m);

                    // The publication row is written for every message, but a notification is
                    // raised only when InsertMessage reports the message as newly added.
                    if (this.Messages.InsertMessage(m))
                    {
                        // New messages are collected and notified once, together, after the loop.
                        added.Add(m);
                    }
                }

                if (0 < added.Count)
                {
                    this.QueueEvent(new NotifyEvent(new CaptureEvent(added.ToArray())));
                }

                Trace(true, $"M4531-04: now {this.Messages.Rows.Count} message(s) in spooler.", Common.ObjectDebugFormatter.ToDebugString(e.Messages));
                // A single modified event is raised per non-empty batch, whatever the number of
                // new rows.
                this.QueueEvent(new DataSetModifiedEvent());
            }
        }

        private void ProcessNotify(NotifyEvent e)
        {
            // Both notifications run as async void and are not awaited, so this handler returns
            // before they complete.
            this.NotifyDispatcher(e.Trigger.Messages);

            if (this.Collections.TryGetService<IDashboardManager>(out var dashboard))
            {
                this.NotifyDashboard(dashboard, e.Trigger.Messages);
            }
        }

        private void ProcessClear(ClearEvent e)
        {
            Exception error = null;

            try
            {
                // Both channel entries and messages are dropped, but the entries are not disposed
                // and the Publications and Channels tables are untouched.
                this._channels.Clear();
                this.Messages.Clear();
                Trace(true, "M4534-18: message spooler cleared.");
            }
            catch (Exception ex)
            {
                error = ex;
            }

            e.Complete(error);
        }

        private bool IsMessagePresent(PublicationManifestHeader h)
        {
            return this.Messages.Rows.Find(h.ContentKey) != null;
        }

        /// <summary>
        /// Process messages from header refernces.
        /// </summary>
        /// <param name="headers">Header references.</param>
        /// <param name="entry">Strage destination.</param>
        /// <returns>The task to track activity.</returns>
        private async Task<MessageResult[]> PopulateMessages(IEnumerable<PublicationManifestHeader> headers, MessageChannelEntry entry)
        {
            try
            {
                var result = await this.ConvertHeaders(entry, headers);
                var messages = result.ToArray();

                // Captured rows are written by the state machine through CaptureEvent, not from
                // this async continuation.
                this.QueueEvent(new CaptureEvent(messages));
                return messages;
            }
            catch (Exception ex)
            {
                Warning(true, $"W4545-03: message processing error: {ex.Message}", ex);
                // The exception is logged here and rethrown so the continuation in
                // ProcessSearchResult completes the event with it.
                throw ex.PreserveStackTrace();
            }
        }

        /// <summary>
        /// Convert header to message results.
        /// </summary>
        /// <param name="entry">Channel entry.</param>
        /// <param name="headers">Header managment.</param>
        /// <returns>The populated messages.</returns>
        private async Task<MessageResult[]> ConvertHeaders(MessageChannelEntry entry, IEnumerable<PublicationManifestHeader> headers)
        {
            // All headers are converted concurrently; Task.WhenAll keeps the results in header
            // order and faults if any single conversion fails.
            var tasks = headers.Select(h => this.ConvertHeader(entry, h));
            return await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Convert header to message.
        /// </summary>
        /// <param name="entry">Channel entry.</param>
        /// <param name="header">The header.</param>
        /// <returns>The converted message.</returns>
        private async Task<MessageResult> ConvertHeader(MessageChannelEntry entry, PublicationManifestHeader header)
        {
            MessageResult result = new MessageResult();

            result.Origin = MessageOrigin.Publication;
            result.ContentKey = header.ContentKey;
            result.PublicationKey = header.PublicationKey;
            result.PublicationTime = header.PublicationTime;
            result.LastModified = DateTime.UtcNow;
            result.Record = header.Record;

            // Only the first signature decides the signer and signature status; any further
            // signatures are ignored here.
            var sig = header.Signatures.FirstOrDefault();
            if (sig != null)
            {
                Trace(true, $"R4531-01: signer {sig.UserName.Quote()} status {sig.Disposition}.");
                result.SignerUserName = sig.UserName;
                result.SignatureDisposition = sig.Disposition;
            }
            else
            {
                Common.Log.Restraint($"R4531-02: TODO: message signature not present.");
                result.SignatureDisposition = SignatureDisposition.NotPresent;
            }

            // A message counts as Sent when its first signer is the current user. An unsigned
            // message has a null signer, so it also counts as Sent if the security context or its
            // user name is null.
            if (result.SignerUserName == this.Security?.UserName)
            {
                result.Disposition = MessageDisposition.Sent;
            }
            else
            {
                result.Disposition = MessageDisposition.Received;
            }

            // Without a cached manifest, the display fields, the references and the recipients
            // stay unset, but the message is still captured.
            var mentry = await this.Collections.ManifestCache.GetSearchEntry(result.ContentKey);
            var manifest = mentry?.Manifest;
            if (manifest != null)
            {
                result.DisplayName = manifest.DisplayName;
                result.Description = manifest.Description;
                result.CollectionURI = manifest.CollectionURI;
                result.MessageIntent = manifest.GetPropertyText("MessageIntent");
                result.CollectionTemplate = manifest.GetPropertyText("CollectionTemplate");
                result.PublicationIdentifier = manifest.PublicationIdentifier;

                result.ConversationRoot = DORLERIAMessageConverter.GetReference(manifest, "ConversationRoot");
                result.InResponseTo = DORLERIAMessageConverter.GetReference(manifest, "InResponseTo");
                result.ForwardedFrom = DORLERIAMessageConverter.GetReference(manifest, "ForwardedFrom");

                // The recipients are stored as one ";"-joined string, which the ParticipantNames
                // filter in ReadWork compares against.
                result.Recipient = this.GetRecipients(manifest, result.Disposition);
            }
            else
            {
                Warning(true, $"W4531-16: message {result.ContentKey.ToBase32()} manifest unavailable.");
            }

            return result;
        }

        /// <summary>
        /// Get a list of recipeients to be used by the UI.
        /// </summary>
        /// <param name="manifest">The manifest to be consulted.</param>
        /// <param name="disposition">Disposition of this message.</param>
        /// <returns>The list of recipeients.</returns>
        private string GetRecipients(IPublicationManifest manifest, MessageDisposition disposition)
        {
            List<string> recipients = null;

            switch(disposition)
            {
                default:
                    recipients = manifest.Participants?.Where(p => p.Role == SharingRole.Recipient).Select(p => p.UserName).ToList();
                    break;
            }

            // This gives null when the manifest has no participants, and an empty list when none
            // hold the recipient role.
            return recipients?.ToSeparatorList(";");
        }

        /// <summary>
        /// Trigger a page read.
        /// </summary>
        /// <param name="e">Event to work with.</param>
        private bool FetchWork(FetchEvent e)
        {
            var result = false;

            // WasFetched ensures the read is queued only once, even if this event is handled
            // again.
            if (!e.WasFetched)
            {
                e.WasFetched = true;

                var entry = this.GetQueueEntry(e.Parameters);

                // This findsa what was persisted and carries it to process table.
                var b = this.DS.Channels.GetBinding(entry.AnchorKey);
                if (b != null)
                {
                    entry = entry.WithBinding(b);
                }

                result = entry.EnqueueRead(e);
            }

            // The result is inverted: false is returned while a channel entry has taken the event
            // for a pending read, and true once this event is done here.
            return !result;
        }

        /// <summary>
        /// Scan the dataset and pop out the result.
        /// </summary>
        /// <param name="e">Event to work with.</param>
        private bool ReadWork(ReadEvent e)
        {
            var result = false;

            // The channel list is captured once per read event; channels registered after that
            // point are not visited by this read.
            if (e.ChannelsToFetch == null)
            {
                var items = this.GetChannelsToFetch(e);
                e.ChannelsToFetch = new Queue<MessageChannelEntry>(items);
            }

            // Trigger a read of host servers first.
            var visits = e.ChannelsToFetch;
            // Each channel is taken off the queue before its read is started, so if this event is
            // handled again, channels already visited are not read a second time.
            while (0 < visits.Count)
            {
                var entry = visits.Dequeue();
                // When a channel takes over the event, the read is left pending with false and
                // resumes through the remaining queue later.
                if (entry.EnqueueRead(e))
                {
                    // This is only true if the dataset load did not finish.
                    return false;
                }
            }

            // Prepare a quick list of filters.
            List<string> lines = null;

            // Fnd the point to start read.
            var start = e.Parameters.Offset;

            // Identify the block size to send.
            var size = e.Parameters.Fetch > 0 ? e.Parameters.Fetch : 10;

            // Identify the order to use.
            var key = e.Parameters.SortingKey;
            // Only the default order is accepted; any caller-supplied SortingKey is rejected with
            // an ArgumentException rather than ignored.
            switch(key)
            {
                case null:
                    key = "PublicationTime DESC";
                    break;
                default:
                    throw new ArgumentException($"E4543-09: message reading sorting-key {e.Parameters.SortingKey} was not supported.");
            }

            // Resolve search filters.
            var filters = e.Parameters.Filters;
            if (filters != null)
            {
                foreach (var f in filters)
                {
                    switch (f.Property)
                    {
                        case "SearchArgument":
                            lines = lines ?? new List<string>();
                            lines.Add($"DisplayName like {f.Value.Quote()}");
                            break;
                        case "ConversationRoot":
                            var formatted = f.Value.Quote();
                            lines = lines ?? new List<string>();
                            // This matches the root message itself, through its
                            // PublicationIdentifier, as well as every message that names it as
                            // ConversationRoot.
                            lines.Add($"(ConversationRoot = {formatted} OR PublicationIdentifier = {formatted})");
                            break;
                        case "ParticipantNames":
                            lines = lines ?? new List<string>();
                            // A value of "a;b" matches rows whose Recipient list contains 'a' or
                            // 'b', or whose SignerUserName is 'a' or 'b'. Recipient is wrapped in
                            // ";" so each name of a joined list is matched whole.
                            lines.Add("(" + (from s in f.Value.Split(';') select $"(';' + Recipient + ';') LIKE {("*;" + s + ";*").Quote()} OR SignerUserName = {s.Quote()}").ToSeparatorList(" OR ") + ")");
                            break;
                        default:
                            throw new ArgumentException($"E4607-01: message reading filter property {f.Property.Quote()} was not suported.");
                    }
                }
            }

            // Search the result.
            e.Result = new MessageResultCollection();
            // TotalCount is the number of messages in the table before filtering, not the number
            // that match the filters.
            e.Result.TotalCount = this.Messages.Rows.Count;

            // Every filter line is joined with AND, so a page must match every supplied filter at
            // once. The offset is applied after sorting by the key chosen above, so repeated reads
            // with increasing Offset walk one stable ordering. Offset 20 with Fetch 10 returns
            // rows 21 to 30 of that ordering.
            var selected = this.Messages.Select(lines.ToSeparatorList(" AND "), key);
            var page = selected.Skip(start).Take(size);
            var records = from r in page.Cast<System.Data.DataRow>() select this.Messages.RecordToMessage(r);

            e.Result.Messages = records.ToList();
            result = true;

            return result;
        }

        /// <summary>
        /// Get a list of channels to fetch.
        /// </summary>
        /// <param name="e">Triggering event.</param>
        /// <returns>The channels.</returns>
        private IEnumerable<MessageChannelEntry> GetChannelsToFetch(ReadEvent e)
        {
            // Identify the applicable channels to fetch.
            IEnumerable<MessageChannelEntry> entries;

            // Copy the set of entries.  This avoids issues during enumeration.
            lock (this._channels)
            {
                // The snapshot is taken under the same lock used by GetQueueEntry, so channels
                // added meanwhile cannot break enumeration.
                entries = this._channels.Values.ToList();
            }

            return entries;
        }

        /// <summary>
        /// Get a specific message.
        /// </summary>
        /// <param name="e">Event to work with.</param>
        private bool GetMessageWork(GetMessageEvent e)
        {
            // An unknown publication identifier leaves Result unset, and the event still
            // completes.
            var key = this.DS.Publications.GetContentKey(e.Parameters);
            if (key != null)
            {
                e.Result = this.DS.Messages.GetMessage(key);
            }

            return true;
        }

        /// <summary>
        /// Gets the channel key that identifies the parameters.
        /// </summary>
        /// <param name="p">Supplied parameters.</param>
        /// <returns>The key corresponding to those parameters.</returns>
        private string GetChannelKey(ChannelParameters p)
        {
            // A null queue identifier is dropped by OfType, so the key is just the user name, e.g.
            // "alice". With an identifier q1 it becomes "alice|q1".
            var parts = new string[] { p.Security.UserName, p.QueueIdentifier };
            return parts.OfType<string>().ToSeparatorList("|");
        }

        /// <summary>
        /// Gets a queuue entry to serve the parameters.
        /// </summary>
        /// <param name="p">Supplied parameters.</param>
        /// <returns>The entry corresponding to those parameters.</returns>
        private MessageChannelEntry GetQueueEntry(ChannelParameters p)
        {
            bool wasCreated = false;
            MessageChannelEntry entry;
            
            // Validation runs before the key is built because it may supply the default
            // repository, and it throws when no security context is given.
            p = this.ValidateChannelParameters(p);
            var key = this.GetChannelKey(p);

            // Find this channel.  Normally there would be one use per application
            // installation.  But this could support multiple security configurations
            // for multiple users.
            lock (this._channels)
            {
                if (!this._channels.TryGetValue(key, out entry))
                {
                    Trace(this.Verbose, $"M4620-06: queue entry {key.Quote()} creating ...");

                    entry = new MessageChannelEntry(this, p);
                    this._channels.Add(key, entry);
                    wasCreated = true;
                }
            }

            if (wasCreated)
            {
                // Outside lock, let the state machine know that new entry was created.
                this.QueueEvent(new ChannelRegisterEvent(entry));
            }

            return entry;
        }

        #endregion Event Handlers

        #region IMessageSpoolerToEntry

        private class FetchEvent : WaitableEventTaskBase<ChannelParameters, ChannelStatus>
        {
            public bool WasFetched;

            public FetchEvent(ChannelParameters parameters) : base(parameters) { }
        }

        private class ReadEvent : WaitableEventTaskBase<MessageReadingParameters, MessageResultCollection>
        {
            public Queue<MessageChannelEntry> ChannelsToFetch  { get; set; }

            public ReadEvent(MessageReadingParameters parameters) : base(parameters) { }
        }

        private class GetMessageEvent : WaitableEventTaskBase<string, MessageResult>
        {
            public GetMessageEvent(string parameters) : base(parameters) { }
        }

        private class SearchResultEvent : WaitableEventTaskBase<MessageResult[]>
        {
            public MessageChannelEntry Entry { get; }
            public PublicationSearchResult SearchResult { get; }

            public SearchResultEvent(MessageChannelEntry entry, PublicationSearchResult result)
            {
                this.Entry = entry;
                this.SearchResult = result;
            }
        }

        private class CaptureEvent: EventBase
        {
            public MessageResult[] Messages;

            public CaptureEvent(MessageResult[] messages)
            {
                this.Messages = messages;
            }
        }

        private class NotifyEvent : EventBase
        {
            public CaptureEvent Trigger;

            public NotifyEvent(CaptureEvent e)
            {
                this.Trigger = e;
            }
        }

        private class ChannelRegisterEvent : WaitableEventTaskBase<int>
        {
            public MessageChannelEntry Entry { get; }
            public bool WasReadInitiated { get; set; }

            public ChannelRegisterEvent(MessageChannelEntry entry)
            {
                this.Entry = entry;
            }
        }

        private class ClearEvent : WaitableEventTaskBase<int>
        {
            public ClearEvent() { }
        }

        private class DisposeCompletedEvent : EventBase
        {
            public DisposeCompletedEvent() { }
        }

        Task<MessageResult[]> IMessageSpoolerToEntry.ApplySearchResult(MessageChannelEntry entry, PublicationSearchResult result)
        {
            var e = new SearchResultEvent(entry, result);
            return this.QueueEvent(e).Task;
        }

        void IMessageSpoolerToEntry.QueueEvent(WaitableEvent e) => this.QueueEvent(e);

        void IMessageSpoolerToEntry.SetModified(MessageChannelEntry entry)
        {
            // A modified entry is re-registered through the same event used for new entries, which
            // records its binding and starts one read.
            var e = new ChannelRegisterEvent(entry);
            this.QueueEvent(e);
        }

        private async void NotifyDashboard(IDashboardManager dashboard, MessageResult[] messages)
        {
            await Task.WhenAll(messages.Select(this.ConvertToDashboardReport).Select(dashboard.ReportItemUsage));
        }

        private Dashboard.ItemUsageReport ConvertToDashboardReport(MessageResult source)
        {
            Dashboard.ItemUsageReport result = new Dashboard.ItemUsageReport();

            // The usage URI is the content key in base 32 behind the "/~/" prefix.
            result.URI = "/~/" + source.ContentKey.ToBase32();
            result.Event = Dashboard.ItemUsageEvent.Receive;

            return result;
        }

        private async void NotifyDispatcher(MessageResult[] messages)
        {
            await Task.WhenAll(messages.Select(m => Notifications.NotificationDispatcher.Raise("chat:notification:message-received", m.ContentKey, null)));
        }

        #endregion IMessageSpoolerToEntry
    }
}
