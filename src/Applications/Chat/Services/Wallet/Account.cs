/*
 * Runs one wallet account as an event-driven state machine on top of StatefulObject. Public API
 * methods wrap each request in an event, queue it, and return its task. The handlers registered in
 * the constructor react to those events according to the current state: Initial to Loading to
 * Ready or NotFound, NotFound through Creating back to Loading, Ready to Working and back for each
 * transaction, and Failed on any error. Loading, creation and transactions run on background tasks
 * that report back only by queuing further events. Document access in that work is bracketed by
 * OpenDocument and CloseDocument, which lock the entry and carry a capture from one use to the
 * next. Derived accounts supply ReceiveWork and TransferWork and may override the loading,
 * registration, history and coin hooks.
 */
using System;
using System.Linq;

using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Common;
using Common.Stateful;

using Security.Context;

using Applications.Chat.Diagnostics;

using Applications.Chat.Data.Wallet;
using Applications.Chat.Data.Wallet.Abstract;

namespace Applications.Chat.Services.Wallet
{
	public abstract partial class Account : StatefulObject
	{
		//-------------------------------------------------------------------------------------------
		// Private account state
		//-------------------------------------------------------------------------------------------

		#region Private Fields

		private decimal _totaldamount;

		/// <summary>
		/// Snapshot rebuilt by UpdateAccountInfo; Info hands out _mostrecent.Clone() rather than
		/// the field itself.
		/// </summary>
		private AccountInfo _mostrecent;

		/// <summary>
		/// Open and Establish events waiting for the account to settle; CompleteStatusWaiters
		/// completes them on entering Ready, NotFound or Failed.
		/// </summary>
		private readonly WaitableEventQueue<WaitableEvent> _statuswaiters;

		/// <summary>
		/// Transactions, queries and inquiries that arrived during Loading, or during Working while
		/// another transaction ran. ProcessLoadComplete requeues all of them,
		/// ProcessTransactionCompleted requeues one at a time, and entering Failed completes them
		/// with the failure.
		/// </summary>
		private readonly WaitableEventQueue<WaitableEvent> _transactionwaiters;

		/// <summary>
		/// Capture taken by CloseDocument while the accessor is open; null until then, and once
		/// set, every OpenDocument resumes from it.
		/// </summary>
		private AccountXmlCapture _abcapture;

		#endregion

		//-------------------------------------------------------------------------------------------
		// Coin accouht abstract and virtual methods that need top be overriden by specific accounts
		//-------------------------------------------------------------------------------------------

		#region Account methods that need to be implemented by specific account types

		protected abstract Task<ReceiveResult> ReceiveWork(ReceiveParameters parameters);

		/// <summary>
		/// Like ReceiveWork, runs inside TransactionWork while the account is Working, between
		/// OpenDocument and CloseDocument, so it may call UpdateBalance.
		/// </summary>
		protected abstract Task<TransferResult> TransferWork(TransferParameters parameters);

		#endregion

		//-------------------------------------------------------------------------------------------
		// Coin balance properties exposed for use by the user-interface
		//-------------------------------------------------------------------------------------------

		#region Properties Balance

		public VoucherAmount Balance
		{
			// Reads the snapshot, not _totaldamount, so during Working it still shows the balance
			// from before the transaction; the snapshot sets a balance only in Ready.
			get => Info.Balance;
		}

		public AccountDisposition Disposition
		{
			// Computed live from State, unlike Info.Disposition, and it is the only one of the two
			// that can report Loading.
			get => GetDisposition();
		}

		#endregion

		//-------------------------------------------------------------------------------------------
		// Account data that need to be exposed for access from user-interface
		//-------------------------------------------------------------------------------------------

		#region Protected Properties Document

		internal AccountXmlDocument Document
		{
			get => Entry.Document;
		}

		internal string FileName
		{
			// Derived from Key, which is computed from URI alone, so the name depends only on the
			// account URI.
			get => Key.To20String();
		}

		#endregion

		//-------------------------------------------------------------------------------------------
		// The principal account identification parameters of an account
		//-------------------------------------------------------------------------------------------

		#region Properties Account-Identity

		public string URI { get; }

		/// <summary>
		/// Per-instance number from ObjectNumberFactory, shown in ToString to tell instances apart
		/// in traces.
		/// </summary>
		public int ID { get; }

		// Return immutable account information for use by the user-interfaces
		//
		public AccountInfo Info => _mostrecent.Clone();

		/// <summary>
		/// Set by LoadWork from RegistrationCheck; together with HasParameters it decides between
		/// Ready and NotFound.
		/// </summary>
		public bool IsRegistered { get; private set; }

		/// <summary>
		/// Set to true by LoadWork when the document carries parameters; nothing shown here resets
		/// it.
		/// </summary>
		public bool HasParameters { get; private set; }

		/// <summary>
		/// False while Working, even though queries are still served in that state.
		/// </summary>
		public bool IsReady => State is Ready;

		public byte[] Key { get; }

		protected AccountOpenParameters Parameters { get; }

		//-------------------------------------------------------------------------------------------
		// Scheme property related to this account
		//-------------------------------------------------------------------------------------------

		public Scheme Scheme => Entry.Scheme;

		//-------------------------------------------------------------------------------------------
		// Security related properties of this account
		//-------------------------------------------------------------------------------------------

		public ISecurityContext Owner => Parameters.Security;

		public string VoucherUnit { get; }

		#endregion

		//-------------------------------------------------------------------------------------------
		// Persistent storage of the scheme is isolated in an instance of an IAccountEntry
		//-------------------------------------------------------------------------------------------

		#region Protected Properties Entry

		protected IAccountEntry Entry { get; }

		#endregion

		//-------------------------------------------------------------------------------------------
		// Asynchronous account state machine and event processing
		//
		// IMPORTANT NOTE: The account operates as a state-machine. Please notice that the state
		// of the account may not always accurately represent the on-disk situation.
		//-------------------------------------------------------------------------------------------

		#region Public Constructors

		public Account(IAccountEntry entry, AccountOpenParameters parameters)
		{
			// Each instance takes a new ID before any argument check, so a failed construction
			// still uses up a number.
			ID = ObjectNumberFactory.GetNextID();

			// Entry must be assigned before VoucherUnit below, because Scheme reads Entry.Scheme.
			Entry = entry ?? throw new ArgumentNullException(nameof(entry));
			Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));

			// A null URI throws with the parameter name "account-uri".
			URI = parameters.AccountURI ?? throw new ArgumentNullException("account-uri");
			Key = URI.ToSHA256();

			// Without a unit in the parameters, the first voucher kind of the scheme is used;
			// First() throws InvalidOperationException if the scheme lists none.
			VoucherUnit = parameters.VoucherUnit ?? Scheme.VoucherKinds.Kinds.First().Unit;

			_statuswaiters = new WaitableEventQueue<WaitableEvent>();
			_transactionwaiters = new WaitableEventQueue<WaitableEvent>();

			// Empty snapshot so Info and Balance have an object to read before the first
			// UpdateAccountInfo.
			_mostrecent = new AccountInfo();

			// Routes each event type to its Process method; UpdateAccountInfo requires
			// IsProcessing, so these handlers are the places where state may change.
			AddHandler<OpenEvent>(ProcessOpen);
			AddHandler<EstablishEvent>(ProcessEstablish);
			AddHandler<LoadCompleteEvent>(ProcessLoadComplete);
			AddHandler<CreateCompleteEvent>(ProcessCreateComplete);
			AddHandler<UpdateBalanceEvent>(ProcessUpdateBalance);
			AddHandler<ReadHistoryEvent>(ProcessReadHistory);
			AddHandler<ReadBlockEvent>(ProcessReadBlock);
			AddHandler<ReceiveEvent>(ProcessReceive);
			AddHandler<TransferEvent>(ProcessTransfer);
			AddHandler<TransactionCompletedEvent>(ProcessTransactionCompleted);
			AddHandler<InquireCoinEvent>(ProcessInquireCoin);
			AddHandler<ExportEvent>(ProcessExport);
			AddHandler<WriteHistoryEvent>(ProcessWriteHistory);
			AddHandler<ErrorEvent>(ProcessError);
		}

		 #endregion

		//-------------------------------------------------------------------------------------------
		// Debugging and tracing
		//-------------------------------------------------------------------------------------------

		#region Protected Properties Methods for Debugging

		protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(WalletAccountVerboseTraceFlag));

		/// <summary>
		/// Events are shown when the base class asks for it or when the wallet event trace flag is
		/// on.
		/// </summary>
		protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(WalletAccountEventsTraceFlag));

		/// <summary>
		/// Type name, short key text, "*" while processing or "_" otherwise, and ID.
		/// </summary>
		public override string ToString() => GetType().Name + "(" + Key.To7String() + "," + (IsProcessing ? "*" : "_") + "," + ID.ToString() + ")";

		/// <summary>
		/// Throws ApplicationException with the given message, or a generic one when it is null.
		/// </summary>
		protected void Check(bool condition, string message = null)
		{
			if (!condition)
			{
				throw new ApplicationException(message ?? "E4592-08: CHAT account check.");
			}
		}

		#endregion

		//-------------------------------------------------------------------------------------------
		// Immutable balance summary that is exposed for use by user-interface
		//-------------------------------------------------------------------------------------------

		#region Private Methods UpdateAccountInfo

		private void UpdateAccountInfo()
		{
			// Valid only inside event processing; it is called from Initialize and OnEnterState.
			Check(IsProcessing, "R4599-02: synchronization required.");

			// A fresh object is filled and assigned only at the end, so _mostrecent is never
			// half-filled.
			AccountInfo mostrecent = new AccountInfo();

			mostrecent.SchemeURI = Scheme.SchemeURI;
			mostrecent.AccountURI = URI;

			mostrecent.AccountLabel = Parameters.AccountLabel;
			mostrecent.OwnerUPN = Parameters.Security.UserName;

			mostrecent.VoucherKind = VoucherUnit;
			mostrecent.FileName = Entry.FileName;

			// Only Ready, NotFound and Failed set a disposition; in any other state Disposition
			// keeps its default and Balance stays unset.
			if (State is Ready)
			{
				mostrecent.Disposition = AccountDisposition.Active;
				mostrecent.Balance = _totaldamount.FromDecimal(VoucherUnit);
			}
			else if (State is NotFound)
			{
				mostrecent.Disposition = AccountDisposition.NotExisting;
			}
			else if (State is Failed)
			{
				mostrecent.Disposition = AccountDisposition.Unavailable;
			}

			// For example, Active gives "{CHAT.R.AccountDisposition.Active}".
			mostrecent.DispositionRID = @"{CHAT.R.AccountDisposition." + mostrecent.Disposition.ToString() + "}";

			mostrecent.SchemeHeaderRID = Scheme.HeaderRID;

			Trace(Verbose, "M4593-25: account info updated in state [" + State?.ToString() + "]" +
				(mostrecent.Balance != null ? " (Balance: " + (mostrecent.Balance.AmountText) + ")" : "") + ":",
				ObjectDebugFormatter.ToDebugString(mostrecent));

			_mostrecent = mostrecent;
		}

		#endregion

		//-------------------------------------------------------------------------------------------
		// Methods for asynchronous calling from user-interface level as methods of the C# API
		//-------------------------------------------------------------------------------------------

		#region API-Process[Open|Create]()

		public virtual Task<AccountInfo> Open()
		{
			// The returned task completes at once in Ready or NotFound, or later through the
			// status waiters if the account is still loading.
			OpenEvent openevent = new OpenEvent();

			QueueEvent(openevent);

			return openevent.Task;
		}

		public Task<AccountInfo> Establish()
		{
			// Unlike Open, this goes on to create the account when loading finds it missing.
			EstablishEvent establishevent = new EstablishEvent();

			QueueEvent(establishevent);

			return establishevent.Task;
		}

		public Task Export(Stream destination)
		{
			// Handled by ProcessExport; the task completes when that handler completes the event.
			ExportEvent exportevent = new ExportEvent(destination);

			QueueEvent(exportevent);

			return exportevent.Task;
		}

		#endregion

		#region API-Process[Read|Inquiry]

		public Task<AccountHistoryCollection> ReadHistory(WalletHistoryParameters parameters)
		{
			// Served only in Ready; any other state completes the task with
			// InvalidOperationException.
			ReadHistoryEvent readhistoryevent = new ReadHistoryEvent(parameters);

			QueueEvent(readhistoryevent);

			return readhistoryevent.Task;
		}

		#endregion

		#region API-Process[Write]

		public Task<WalletCaptureResult> WriteHistory(WalletElement element)
		{
			// Goes through DispatchQuery, so it runs in Ready or Working without entering Working
			// and waits while loading.
			WriteHistoryEvent writehistoryevent = new WriteHistoryEvent(element);
			QueueEvent(writehistoryevent);
			return writehistoryevent.Task;
		}

		#endregion

		#region API-ProcessBlockOperations

		public Task<AccountHistoryRecord> ReadBlock(string blockkey)
		{
			// Served only in Ready, synchronously inside event processing.
			ReadBlockEvent readblockevent = new ReadBlockEvent(blockkey);

			QueueEvent(readblockevent);

			return readblockevent.Task;
		}

		#endregion

		#region API-ProcessQuery[Inquiry]

		public Task<TransferInquiryResult> InquireTransfer(TransferInquiryRequest argument)
		{
			// Queued during Loading and run on the thread pool in Ready or Working.
			InquireCoinEvent inquireevent = new InquireCoinEvent(argument);

			QueueEvent(inquireevent);

			return inquireevent.Task;
		}

		#endregion

		#region API-Process[Transfer|Receive]()

		public Task<TransferResult> Transfer(TransferParameters parameters)
		{
			// Transfers and receives run one at a time; a second one waits in _transactionwaiters
			// until the first completes.
			TransferEvent completeEvent = new TransferEvent(parameters);

			QueueEvent(completeEvent);

			return completeEvent.Task;
		}

		public Task<ReceiveResult> Receive(ReceiveParameters parameters)
		{
			ReceiveEvent completeevent = new ReceiveEvent(parameters);

			QueueEvent(completeevent);

			return completeevent.Task;
		}

		#endregion

		//-------------------------------------------------------------------------------------------
		// Event processing and state transitions are responses to asynchronous methods on C# API
		//-------------------------------------------------------------------------------------------

		#region State transitions

		protected override void OnEnterState(StateBase snew)
		{
			// The base transition runs first so State already holds snew in the checks below.
			base.OnEnterState(snew);

			// The snapshot is refreshed before the status waiters are completed below.
			if (State is Ready || State is NotFound || State is Failed)
			{
				UpdateAccountInfo();
			}

			if (snew is Loading)
			{
				// LoadWork reports back by queuing LoadCompleteEvent or ErrorEvent.
				Task.Factory.StartNew(LoadWork);
			}
			else if (snew is Ready)
			{
				CompleteStatusWaiters(null);
			}
			else if (snew is NotFound)
			{
				ClearDocument();
				CompleteStatusWaiters(null);
			}
			else if (snew is Creating)
			{
				// CreateComplete queues CreateCompleteEvent with the task's exception, which is
				// null on success.
				CreateWork().ContinueWith(CreateComplete);
			}
			else if (snew is Failed failed)
			{
				ClearDocument();
				// Queued transactions and queries fail with the same error that failed the
				// account.
				_transactionwaiters.Complete(failed.Error, null);
				CompleteStatusWaiters(failed.Error);
			}
		}

		#endregion

		#region Dispatching of transactions and queries

		/// <summary>
		/// The event is completed here only when it was not handed on; in that case it completes
		/// with the caught error, or with none if Enqueue returned false.
		/// </summary>
		private void DispatchTransaction<E>(E e, Func<E, Task> handler) where E : WaitableEvent
		{
			bool queued = false;
			Exception error = null;

			try
			{
				// While the history is still loading, transactions wait on the transaction queue and
				// are dispatched again when loading ends.
				if (State is Loading)
				{
					queued = _transactionwaiters.Enqueue(e);
				}
				else if (State is Ready)
				{
					// The account is Working before the work starts: the work updates the balance,
					// which is allowed only in Working.
					SetState(new Working());
					// TransactionWork ends by queuing TransactionCompletedEvent, which returns the
					// account to Ready.
					Task.Factory.StartNew(() => TransactionWork(e, handler));
					queued = true;
				}
				else if (State is Working)
				{
					// A transaction is already running; this one is requeued when that one
					// completes.
					queued = _transactionwaiters.Enqueue(e);
				}
				else
				{
					throw new InvalidOperationException("E4599-01: cannot dispatch [" + e?.ToString() + "] in state [" + State?.ToString() + "].");
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			if (!queued)
			{
				e.Complete(error);
			}
		}

		/// <summary>
		/// The caller's event is not completed here; the error travels in TransactionCompletedEvent
		/// and is delivered only after the state is back to Ready.
		/// </summary>
		private async void TransactionWork<E>(E e, Func<E, Task> handler) where E : WaitableEvent
		{
			Exception error = null;

			try
			{
				try
				{
					await OpenDocument();
					await handler(e);
				}
				catch (Exception ex)
				{
					error = ex;
				}
			}
			finally
			{
				// CloseDocument runs even when OpenDocument or the handler fails, and it logs
				// rather than throws, so the completion event below is always queued.
				await CloseDocument();
			}

			QueueEvent(new TransactionCompletedEvent(e, error));
		}

		/// <summary>
		/// Queries share the transaction queue while loading, but in Ready or Working they run
		/// directly, without entering Working or blocking later transactions.
		/// </summary>
		private void DispatchQuery<E>(E e, Func<E, Task> handler) where E : WaitableEvent
		{
			bool queued = false;
			Exception error = null;

			try
			{
				if (State is Loading)
				{
					queued = _transactionwaiters.Enqueue(e);
				}
				else if (State is Ready || State is Working)
				{
					// t.Exception is null on success, so the event completes without error.
					handler(e).ContinueWith(t => e.Complete(t.Exception));
					queued = true;
				}
				else
				{
					throw new InvalidOperationException("E4600-12: coin inquiry not supported in state [" + State?.ToString() + "].");
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			if (!queued)
			{
				e.Complete(error);
			}
		}

		#endregion

		#region Event processing

		/// <summary>
		/// On the first Open, Initialize moves Initial to Loading and this event waits; in Ready or
		/// NotFound it completes at once with no error.
		/// </summary>
		private void ProcessOpen(OpenEvent e)
		{
			bool queued = false;
			Exception error = null;

			try
			{
				Initialize();

				if (State is Loading)
				{
					queued = _statuswaiters.Enqueue(e);
				}
				else if (!(State is Ready || State is NotFound))
				{
					throw new InvalidOperationException("E4590-28: account can not be opened in state [" + State?.ToString() + "].");
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			if (!queued)
			{
				e.Complete(error);
			}
		}

		/// <summary>
		/// Ready needs both registration and parameters; either missing gives NotFound.
		/// </summary>
		private void ProcessLoadComplete(LoadCompleteEvent e)
		{
			if (State is Loading)
			{
				if (IsRegistered && HasParameters)
				{
					SetState(new Ready());
				}
				else
				{
					SetState(new NotFound());
				}

				// Transactions and queries that arrived while loading are dispatched again now
				// that the account has settled.
				while (0 < _transactionwaiters.Count)
				{
					// Each event is dispatched against the new state: in Ready the first
					// transaction enters Working and the rest wait again, while in NotFound every
					// one fails with InvalidOperationException.
					QueueEvent(_transactionwaiters.Dequeue());
				}
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}

		/// <summary>
		/// Initialize runs outside the try, so its exceptions are not turned into a completion of
		/// this event as they are in ProcessOpen.
		/// </summary>
		private void ProcessEstablish(EstablishEvent e)
		{
			bool queued = false;
			Exception error = null;

			Initialize();

			try
			{
				if (State is Loading || State is Creating)
				{
					queued = _statuswaiters.Enqueue(e);
				}
				else if (State is NotFound)
				{
					// Traced path: NotFound, Creating, CreateCompleteEvent with no error, Loading,
					// LoadCompleteEvent, then Ready, which completes this waiter.
					SetState(new Creating());
					queued = _statuswaiters.Enqueue(e);
				}
				else if (!(State is Ready))
				{
					throw new InvalidOperationException("E4590-24: account can not be established in state [" + State?.ToString() + "].");
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			if (!queued)
			{
				e.Complete(error);
			}
		}

		private void ProcessCreateComplete(CreateCompleteEvent e)
		{
			if (State is Creating)
			{
				Exception error = e.Error;

				if (error != null)
				{
					// The error goes through ErrorEvent so ProcessError makes the Failed
					// transition with the pruned error and a warning.
					QueueEvent(new ErrorEvent(error));
				}
				else
				{
					SetState(new Loading());
				}
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}

		/// <summary>
		/// Event form of UpdateBalance, taking a decimal directly; an absolute 10 followed by a
		/// relative -3 leaves 7.
		/// </summary>
		private void ProcessUpdateBalance(UpdateBalanceEvent e)
		{
			if (State is Loading || State is Working)
			{
				if (e.IsAbsolute)
				{
					_totaldamount = e.DAmount;
				}
				else
				{
					_totaldamount += e.DAmount;
				}
			}
			else
			{
				ReportUnhandledEvent(e);
			}
		}

		private void ProcessReadHistory(ReadHistoryEvent e)
		{
			Exception error = null;

			try
			{
				if (State is Ready)
				{
					// Runs synchronously inside event processing; an exception from the override
					// reaches the caller through the event.
					e.Result = ReadHistoryWork(e.Parameters);
					// The listing carries the account it belongs to (the chat decorates it with the account's menu).
					e.Result.Info = Info;
				}
				else
				{
					throw new InvalidOperationException("E4594-16: cannot read account history in state [" + State?.ToString() + "].");
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			e.Complete(error);
		}

		private void ProcessReadBlock(ReadBlockEvent e)
		{
			Exception error = null;

			try
			{
				if (State is Ready)
				{
					// Rejected outside Ready with the same message code as ReadHistory.
					e.Result = ReadBlockWork(e.BlockKey);
				}
				else
				{
					throw new InvalidOperationException("E4594-16: cannot read account history in state [" + State?.ToString() + "].");
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			e.Complete(error);
		}

		private void ProcessReceive(ReceiveEvent e)
		{
			DispatchTransaction(e, ReceiveTransaction);
		}

		private void ProcessTransfer(TransferEvent e)
		{
			DispatchTransaction(e, TransferTransaction);
		}

		/// <summary>
		/// Entering Ready refreshes the snapshot with the new balance, and then only the next
		/// waiting event is requeued, keeping transactions one at a time.
		/// </summary>
		private void ProcessTransactionCompleted(TransactionCompletedEvent e)
		{
			if (State is Working)
			{
				SetState(new Ready());

				if (0 < _transactionwaiters.Count)
				{
					QueueEvent(_transactionwaiters.Dequeue());
				}
			}
			else
			{
				ReportUnhandledEvent(e);
			}

			// Runs whatever the state was; the caller's task is completed through
			// DeferredCompletionWorker after the state change, not directly here.
			DeferredCompletionWorker.Instance.QueueWork(() => e.Previous.Complete(e.Error));
		}

		/// <summary>
		/// Same state rules as DispatchQuery, but the work runs on the thread pool and ReadCoinWork
		/// completes the event itself.
		/// </summary>
		private void ProcessInquireCoin(InquireCoinEvent e)
		{
			bool started = false;
			Exception error = null;

			try
			{
				if (State is Loading)
				{
					started = _transactionwaiters.Enqueue(e);
				}
				else if (State is Ready || State is Working)
				{
					Task.Factory.StartNew(() => ReadCoinWork(e));
					started = true;
				}
				else
				{
					throw new InvalidOperationException("E4600-12: coin inquiry not supported in state [" + State?.ToString() + "].");
				}
			}
			catch (Exception ex)
			{
				error = ex;
			}

			if (!started)
			{
				e.Complete(error);
			}
		}

		private void ProcessWriteHistory(WriteHistoryEvent e)
		{
			DispatchQuery(e, WriteHistoryWork);
		}

		/// <summary>
		/// Errors after the account has failed or ended are only reported, so the first failure is
		/// the one that is kept.
		/// </summary>
		private void ProcessError(ErrorEvent e)
		{
			if (State is Final || State is Failed)
			{
				ReportUnhandledEvent(e);
			}
			else
			{
				// The error is reduced by PruneToSignificant before it is logged and stored in
				// Failed.
				Exception error = e.Error.PruneToSignificant();

				Warning(true, "E4594-07: account failed: " + error.Message, error);

				SetState(new Failed(error));
			}
		}

		#endregion

		//-------------------------------------------------------------------------------------------
		// Account state transition helper functions
		//-------------------------------------------------------------------------------------------

		#region Loading and creation

		private void Initialize()
		{
			// Acts only from Initial, so repeated Open or Establish calls do not restart loading;
			// the snapshot is built first so Info carries the identity fields during loading.
			if (State is Initial)
			{
				UpdateAccountInfo();
				SetState(new Loading());
			}
		}

		/// <summary>
		/// Any exception becomes an ErrorEvent, which moves the account to Failed; otherwise
		/// LoadCompleteEvent settles it.
		/// </summary>
		private async void LoadWork()
		{
			EventBase e;

			try
			{
				try
				{
					await OpenDocument();

					IsRegistered = await RegistrationCheck();

					// The flags show "P" when parameters exist and "R" when registered, so "PR"
					// means the account will become Ready.
					Trace(Verbose, "M4592-05: account [" + ToString() + "] disposition (" +
						(Document.Parameters != null ? "P" : " ") + (IsRegistered ? "R" : " ") + ")");

					if (Document.Parameters != null)
					{
						HasParameters = true;
						await LoadFile();
					}

					e = new LoadCompleteEvent();
				}
				catch (Exception ex)
				{
					e = new ErrorEvent(ex);
				}
			}
			finally
			{
				await CloseDocument();
			}

			QueueEvent(e);
		}

		/// <summary>
		/// Writes the account parameters, then registration; an exception reaches CreateComplete
		/// through the returned task.
		/// </summary>
		private async Task CreateWork()
		{
			try
			{
				await OpenDocument();

				Document.WriteParameters(new WalletAccountParameters()
				{
					Scheme = Scheme.SchemeURI,
					Label = Parameters.AccountLabel,
					Owner = Owner.UserName
				});

				await RegistrationWrite();
			}
			finally
			{
				await CloseDocument();
			}
		}

		private void CreateComplete(Task t)
		{
			QueueEvent(new CreateCompleteEvent(t.Exception));
		}

		/// <summary>
		/// Reads stored documents until ReadNextDocument returns null and routes each by the root's
		/// namespace.
		/// </summary>
		protected virtual async Task LoadFile()
		{
			Trace(Verbose, "W4590-27: loading history from [" + Document?.ToString() + "] ...");

			while (true)
			{
				XmlDocument dom = Document.ReadNextDocument();

				if (dom == null)
				{
					break;
				}

				XmlElement root = dom.DocumentElement;

				// A document without a root element throws ApplicationException and fails the
				// load.
				Check(root != null);

				Trace(Verbose, "M5069-14: loading history element " +
					(root.NamespaceURI + ":" + root.Name).Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " ...", root.OuterXml);

				if (root.NamespaceURI == Scheme.SchemeURI)
				{
					// Exceptions from the scheme hook are not caught here and fail the whole load.
					await LoadHistoryElement(root);
				}
				else if (root.NamespaceURI == "urn:bralera.com:adf4591")
				{
					try
					{
						// Wallet parse or apply errors are only warned about, and loading
						// continues with the next document.
						WalletElement element = WalletXmlSerializer.Deserialize(root);

						await LoadWalletElement(element, root);
					}
					catch (Exception ex)
					{
						Warning(true, "W4604-08: wallet element parsing error: " + ex.Message, ex);
					}
				}
				else
				{
					// Unknown namespaces are skipped with a warning.
					Warning(true, "E4593-03: history element namespace-uri " +
						root.NamespaceURI.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
				}
			}
		}

		/// <summary>
		/// Default hook ignores the element with a warning; derived accounts override it to rebuild
		/// state.
		/// </summary>
		protected virtual Task LoadHistoryElement(XmlElement root)
		{
			Warning(true, "W4590-37: element " + root.Name + " ignored:",
				ObjectDebugFormatter.ToDebugString(new { root.NamespaceURI, root.LocalName }));

			return Task.FromResult(0);
		}

		protected virtual Task LoadWalletElement(WalletElement element, XmlElement root)
		{
			Warning(true, "W4603-01: account [" + ToString() + "] wallet element " + root.Name + " ignored:",
				ObjectDebugFormatter.ToDebugString(new { root.NamespaceURI, root.LocalName }));

			return Task.FromResult(0);
		}

		/// <summary>
		/// Returning false by default means that without an override the load always ends in
		/// NotFound, because Ready needs IsRegistered.
		/// </summary>
		protected virtual Task<bool> RegistrationCheck()
		{
			Warning(true, "W4590-26: account [" + ToString() + "] @RegistrationCheck no effect.");

			return Task.FromResult(false);
		}

		protected virtual Task RegistrationWrite()
		{
			Warning(true, "W4591-01: account [" + ToString() + "] @RegistrationWrite no effect.");

			return Task.FromResult(0);
		}

		#endregion

		#region History, block and coin work

		/// <summary>
		/// Thrown inside ProcessReadHistory, so it reaches the caller through the event.
		/// </summary>
		protected virtual AccountHistoryCollection ReadHistoryWork(WalletHistoryParameters parameters)
		{
			throw new NotSupportedException("E4594-17: account [" + ToString() + "] does not support history.");
		}

		/// <summary>
		/// The result returns the same element that was written.
		/// </summary>
		private async Task WriteHistoryWork(WriteHistoryEvent e)
		{
			await WriteHistoryWork(e.Parameters);

			e.Result = new WalletCaptureResult();
			e.Result.Capture = e.Parameters;
		}

		/// <summary>
		/// After writing, the element is applied through LoadWalletElement in the same way LoadFile
		/// applies stored wallet elements.
		/// </summary>
		protected virtual async Task WriteHistoryWork(WalletElement element)
		{
			try
			{
				await OpenDocument();

				XmlElement root = WalletXmlSerializer.Serialize(element);

				Trace(true, LogSeverity.highlight, "M5127-08: @WriteHistoryWork " + root.NamespaceURI + ":" + root.Name);

				await Document.WriteAsync(root);

				await LoadWalletElement(element, root);
			}
			finally
			{
				await CloseDocument();
			}
		}

		protected virtual AccountHistoryRecord ReadBlockWork(string blockkey)
		{
			throw new NotSupportedException("E4599-09: account [" + ToString() + "] does not support block reading.");
		}

		/// <summary>
		/// Completes the event itself, with the result set or the caught error.
		/// </summary>
		private async void ReadCoinWork(InquireCoinEvent e)
		{
			Exception error = null;

			try
			{
				e.Result = await ReadCoinWork(e.Parameters);
			}
			catch (Exception ex)
			{
				error = ex;
			}

			e.Complete(error);
		}

		protected virtual Task<TransferInquiryResult> ReadCoinWork(TransferInquiryRequest parameters)
		{
			throw new NotSupportedException("E4599-12: account [" + ToString() + "] does not support coin inquiry.");
		}

		/// <summary>
		/// The result is set on the event before TransactionWork queues completion.
		/// </summary>
		private async Task ReceiveTransaction(ReceiveEvent e)
		{
			e.Result = await ReceiveWork(e.Parameters);
		}

		private async Task TransferTransaction(TransferEvent e)
		{
			e.Result = await TransferWork(e.Parameters);
		}

		#endregion

		#region Document access

		/// <summary>
		/// The entry lock is taken first; if a capture exists and CaptureResume returns false, the
		/// open throws NotSupportedException.
		/// </summary>
		protected virtual async Task OpenDocument()
		{
			await Entry.Lock(true);

			if (_abcapture != null)
			{
				if (!await Document.CaptureResume(_abcapture))
				{
					throw new NotSupportedException("E5127-14: TODO: reload account-book after modification.");
				}
			}
		}

		/// <summary>
		/// Captures only while the accessor is open, always unlocks, and logs any exception instead
		/// of throwing it, so callers in finally blocks continue.
		/// </summary>
		protected virtual async Task CloseDocument()
		{
			try
			{
				try
				{
					if (Entry.Accessor.IsOpen)
					{
						_abcapture = await Document.CaptureCurrent();

						Trace(Verbose, "M5126-20: **** CAPTURE **** [" + State?.ToString() + "]:", ObjectDebugFormatter.ToDebugString(_abcapture));
					}
				}
				finally
				{
					await Entry.UnLock();
				}
			}
			catch (Exception ex)
			{
				Trace(true, LogSeverity.error, "E5126-18: close document failed:", ex);
			}
		}

		private void ClearDocument()
		{
		}

		#endregion

		#region Balance and status helpers

		/// <summary>
		/// Allowed only in Loading or Working, otherwise Check throws; factor sets the sign, so
		/// factor -1 with an amount of 2.5 subtracts 2.5, and isabsolute replaces the total
		/// instead.
		/// </summary>
		protected void UpdateBalance(int factor, VoucherAmount amount, bool isabsolute = false)
		{
			Check(State is Loading || State is Working, "E4599-06: cannot update balance in state [" + State?.ToString() + "].");

			decimal damount = factor * amount.ToDecimal();

			if (isabsolute)
			{
				_totaldamount = damount;
			}
			else
			{
				_totaldamount += damount;
			}
		}

		private void CompleteStatusWaiters(Exception error = null)
		{
			// Completes every waiting Open or Establish event with the given error, or with none.
			_statuswaiters.Complete(error, e => { });
		}

		private AccountDisposition GetDisposition()
		{
			if (State is Ready)
			{
				return AccountDisposition.Active;
			}
			else if (State is NotFound)
			{
				return AccountDisposition.NotExisting;
			}
			else if (State is Loading)
			{
				return AccountDisposition.Loading;
			}
			else
			{
				return AccountDisposition.Unavailable;
			}
		}

		#endregion

		#region State classes

		/// <summary>
		/// States are told apart by type tests such as State is Ready, so these classes carry no
		/// data except Failed's Error.
		/// </summary>
		private class Loading : StateBase
		{
			public Loading()
			{
			}
		}

		private class NotFound : StateBase
		{
			public NotFound()
			{
			}
		}

		private class Creating : StateBase
		{
			public Creating()
			{
			}
		}

		private class Ready : StateBase
		{
			public Ready()
			{
			}
		}

		private class Working : StateBase
		{
			public Working()
			{
			}
		}

		/// <summary>
		/// Holds the error that OnEnterState passes to all waiters.
		/// </summary>
		private class Failed : StateBase
		{
			public Exception Error { get; }

			public Failed(Exception error)
			{
				Error = error;
			}
		}

		#endregion State classes

		//-------------------------------------------------------------------------------------------
		// Public Account State Machine Event classes
		//
		// Please note that the following events are implemented in
		// C#-standard-compliant way as nested classes.
		//-------------------------------------------------------------------------------------------

		#region Event classes that can be posted by client-code for processing in Account class

		protected class OpenEvent : WaitableEventTaskBase<AccountInfo>
		{
		}

		protected class EstablishEvent : WaitableEventTaskBase<AccountInfo>
		{
		}

		/// <summary>
		/// Holds the stream that ProcessExport writes to.
		/// </summary>
		protected class ExportEvent : WaitableEventTaskBase<int>
		{
			public Stream Destination { get; }

			public ExportEvent(Stream destination)
			{
				Destination = destination;
			}
		}

		#endregion

		//-------------------------------------------------------------------------------------------
		// Background event generaton (primarily for use by file loader-unloader methods)
		//-------------------------------------------------------------------------------------------

		#region Event classes that can be posted by background file-loader task

		// A file contained a document consumed completely
		//
		protected class LoadCompleteEvent : EventBase
		{
		}

		// An error (in a background thread) happened: it should cause the account to Fail
		//
		protected class ErrorEvent : EventBase
		{
			public readonly Exception Error;

			public ErrorEvent(Exception error)
			{
				Error = error;
			}
		}

		/// <summary>
		/// Error is null when CreateWork succeeded, which moves the account on to Loading.
		/// </summary>
		protected class CreateCompleteEvent : EventBase
		{
			public Exception Error { get; }

			public CreateCompleteEvent(Exception error)
			{
				Error = error;
			}
		}

		/// <summary>
		/// DAmount is added to the total, or replaces it when IsAbsolute is set.
		/// </summary>
		protected class UpdateBalanceEvent : EventBase
		{
			public decimal DAmount { get; }

			public bool IsAbsolute { get; }

			public UpdateBalanceEvent(decimal damount, bool absolute)
			{
				DAmount = damount;
				IsAbsolute = absolute;
			}
		}

		#endregion

		//-------------------------------------------------------------------------------------------
		// Event classes that can be posted by the Account protected methods
		//
		// These events are operations that can be performed by derived classes when they are in a
		// specific state.
		//-------------------------------------------------------------------------------------------

		#region Event classes that can be posted by client-code for processing in Account class

		// This event provides reading of arbitrary history/log resources managed by the account.
		// This method needs to be overrided to provide specific actions.
		//
		protected class ReadHistoryEvent : WaitableEventTaskBase<WalletHistoryParameters, AccountHistoryCollection>
		{
			public ReadHistoryEvent(WalletHistoryParameters parameters) : base(parameters)
			{
			}
		}

		// This event provides writing of arbitrary history/log resources managed by the account.
		//
		protected class WriteHistoryEvent : WaitableEventTaskBase<WalletElement, WalletCaptureResult>
		{
			public WriteHistoryEvent(WalletElement parameters) : base(parameters)
			{
			}
		}

		// This event provides reading of a specific block of history/log resources
		// managed by the account. This method needs to be overridden to provide specific actions.
		//
		protected class ReadBlockEvent : WaitableEventTask<AccountHistoryRecord>
		{
			/// <summary>
			/// Set by the constructor from the key passed to ReadBlock.
			/// </summary>
			public string BlockKey { get; }

			public ReadBlockEvent(string blockkey)
			{
				BlockKey = blockkey;
			}
		}

		// This event provides an inquiry about a transfer of coins
		//
		protected class InquireCoinEvent : WaitableEventTaskBase<TransferInquiryRequest, TransferInquiryResult>
		{
			public InquireCoinEvent(TransferInquiryRequest parameters) : base(parameters)
			{
			}
		}

		// This event provides transfer of a specific amount of coins
		// managed by the account. This method needs to be overrided to provide specific actions.
		//
		protected class TransferEvent : WaitableEventTaskBase<TransferParameters, TransferResult>
		{
			public TransferEvent(TransferParameters parameters) : base(parameters)
			{
			}
		}


		// This event provides receiving of a specific amount of coins
		// managed by the account. This method needs to be overrided to provide specific actions.
		//
		protected class ReceiveEvent : WaitableEventTaskBase<ReceiveParameters, ReceiveResult>
		{
			public ReceiveEvent(ReceiveParameters parameters) : base(parameters)
			{
			}
		}

		#endregion

		//-------------------------------------------------------------------------------------------
		// Complete-transaction event is a transition back to a Ready-state
		//-------------------------------------------------------------------------------------------

		#region Event classes for notification of transaction completitions

		protected class TransactionCompletedEvent : EventBase
		{
			public Exception Error { get; }

			/// <summary>
			/// The original Receive or Transfer event whose caller is waiting; it is completed with
			/// Error after the account returns to Ready.
			/// </summary>
			public WaitableEvent Previous { get; }

			public TransactionCompletedEvent(WaitableEvent previous, Exception error)
			{
				Previous = previous;
				Error = error;
			}
		}

		#endregion
	}
}
