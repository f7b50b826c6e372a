/*
 * Runs a voucher account as an event-driven state machine: public calls such as Open, Transfer,
 * Receive and InquireCoin queue events, and the handlers move the account through Loading,
 * Creating, Ready, TransferInProgress, ReceiveInProgress, Writing, Failed and Final. Slow work
 * (loading, creating, writing, transfers, receives) runs on the thread pool and reports back only
 * by queuing completion or error events, so state is changed by the handlers. A new block is built
 * from the account book, signed with the account credential, countersigned by validators and a
 * minter obtained from the scheme service, signature-checked and added to the book. Unpersisted
 * blocks are then handed to the subclass in the Writing state. Callers' tasks for transfers and
 * receives are held back until the account is Ready again, or fail with the account's error.
 */
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Coins;
using MIBEVIA.Diagnostics;
using MIBEVIA.Exceptions;
using MIBEVIA.Messages;
using MIBEVIA.Security;


namespace MIBEVIA.Services.Abstract
{
    /// <summary>
    /// Subclasses supply only storage through LoadOverride and WriteOverride; the protocol and
    /// state handling live here.
    /// </summary>
    public abstract class AccountBase : StatefulObject, IVoucherAccount
    {
        /// <summary>
        /// Feeds AccountSelector; it can be changed only in the Initial state and before the
        /// selector has been computed.
        /// </summary>
        private string _label;
        /// <summary>
        /// Signs account blocks and feeds AccountIdentifier and AccountPublicKey; it can be set
        /// only in the Initial state.
        /// </summary>
        private ICredential _credential;

        /// <summary>
        /// Computed once from Label on first read, after which SetLabel refuses changes so the
        /// selector and label cannot drift apart.
        /// </summary>
        private readonly System.Lazy<byte[]>    _accountselector;
        /// <summary>
        /// Open requests parked while loading or creating; they are completed on Ready, Failed or
        /// Final.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent>  _openwaiters;
        /// <summary>
        /// Triggers of finished transfers and receives, parked until the account reaches Ready so
        /// the caller sees the result only after any write has happened.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _readywaiters;
        /// <summary>
        /// Cached on first read; since the credential is fixed outside Initial, reading it later
        /// still reflects the credential the account was opened with.
        /// </summary>
        private readonly System.Lazy<CredentialData> _credentialdata;
        /// <summary>
        /// Cached on first read from the scheme URI, the credential key identifier and the
        /// selector, so all three must be in place before it is first used.
        /// </summary>
        private readonly System.Lazy<byte[]> _accountidentifier;

        /// <summary>
        /// Manifest items given before opening; only CreateWork reads them, when a new account is
        /// created.
        /// </summary>
        private ManifestItem[] _givenmanifestitems;

        /// <summary>
        /// Requires a scheme service; a null argument throws ArgumentNullException before any state
        /// is set up.
        /// </summary>
        public AccountBase(ISchemeService scheme)
        {
            SchemeService = scheme ??
                throw new ArgumentNullException("scheme");

            Book = new AccountBook();

            _openwaiters    = new WaitableEventQueue<WaitableEvent>();
            _readywaiters   = new WaitableEventQueue<WaitableEvent>();
            // The lazy values are read on demand, which lets Credential and Label be assigned
            // after construction but before use.
            _credentialdata = new Lazy<CredentialData>(() => SecurityConverter.GetCredentialData(Credential));
            _accountidentifier = new Lazy<byte[]>(ValidateAccountIdentifier);
            _accountselector = new Lazy<byte[]>(ValidateAccountSelector);

            // Each event type is routed to one handler; every event queued by this class has a
            // handler registered here.
            AddHandler<OpenEvent>(ProcessOpen);
            AddHandler<LoadCompleteEvent>(ProcessLoadComplete);
            AddHandler<CreateCompleteEvent>(ProcessCreateComplete);
            AddHandler<GetManifestItemsEvent>(ProcessManifestItems);
            AddHandler<TransferEvent>(ProcessTransfer);
            AddHandler<ReceiveEvent>(ProcessReceive);
            AddHandler<InquiryEvent>(ProcessInquiry);
            AddHandler<TransactionCompleteEvent>(ProcessTransactionComplete);
            AddHandler<WriteCompleteEvent>(ProcessWriteComplete);
            AddHandler<ErrorEvent>(ProcessError);
        }

        /// <summary>
        /// Event tracing follows the account-events trace flag instead of a fixed setting.
        /// </summary>
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(VxAccountEventsTraceFlag));
        protected virtual bool ShowSigning => ClassTrace.IsTraceEnabled(typeof(VxAccountSigningTraceFlag));
        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(VxAccountVerboseTraceFlag));

        public string DebugState => State.ToString();

        /// <summary>
        /// Reading this before Credential and Label are set throws, and the value is then never
        /// recomputed.
        /// </summary>
        public byte[] AccountIdentifier => _accountidentifier.Value;

        protected CredentialData AccountPublicKey => _credentialdata.Value;

        public byte[] AccountSelector => _accountselector.Value;

        /// <summary>
        /// Computed from the book on every read, not cached.
        /// </summary>
        public IEnumerable<Amount> Balance => Book.GetBalance();

        protected AccountBook Book { get; }

        public ICredential Credential
        {
            get => _credential;
            set => SetCredential(value);
        }

        public string Label
        {
            get => _label;
            set => SetLabel(value);
        }

        public IEnumerable<ManifestItem> ManifestItems
        {
            get => GetManifestItems();
            set => SetManifestItems(value);
        }

        protected ISchemeManager Scheme => SchemeService.Scheme;

        protected ISchemeService SchemeService { get; }

        public string SchemeURI => SchemeService.Scheme.SchemeURI;

        /// <summary>
        /// The last sequence number in the book; BlockPrepare numbers the next block as this plus
        /// one.
        /// </summary>
        public long Sequence => Book.LastSequence;

        /// <summary>
        /// Throws AccountValidationException when the condition is false, with a generic message
        /// unless one is given.
        /// </summary>
        protected void Check(bool condition, string message = null)
        {
            if (!condition)
                throw new AccountValidationException(message ?? "E4568-11: account CHECK failed.");
        }

        /// <summary>
        /// Throws ArgumentException for a null or empty label; otherwise returns Label.ToSHA256(),
        /// which becomes the cached selector.
        /// </summary>
        protected virtual byte[] ValidateAccountSelector()
        {
            if (string.IsNullOrEmpty(Label))
                throw new ArgumentException("E5140-03: account label required.");

            return Label.ToSHA256();
        }

        /// <summary>
        /// Reads Credential.KeyIdentifier, so a missing credential makes the first read of
        /// AccountIdentifier fail.
        /// </summary>
        private byte[] ValidateAccountIdentifier()
        {
            return AccountComputations.ComputeAccountIdentifier(SchemeURI,
                                                                Credential.KeyIdentifier,
                                                                AccountSelector);
        }

        /// <summary>
        /// Each work state starts its background job here, and each settling state completes the
        /// waiters that depend on it.
        /// </summary>
        protected override void OnEnterState(StatefulObject.StateBase snew)
        {
            base.OnEnterState(snew);

            // Loading, Creating and Writing start work off the event loop; that work re-enters
            // only through queued events.
            if (snew is Loading)
            {
                Task.Factory.StartNew(LoadWork);
            }
            else if (snew is Creating)
            {
                Task.Factory.StartNew(CreateWork);
            }
            else if (snew is Ready)
            {
                // complete any registered waiters
                //
                _openwaiters.Complete(null, null);
                // Releases the parked transfer and receive triggers; on success these were held
                // until this point so the caller's task ends after the block was written.
                _readywaiters.Complete(null, null);
            }
            else if (snew is Writing)
            {
                Task.Factory.StartNew(WriteWork);
            }
            else if (snew is Failed failed)
            {
                // Open requests still waiting fail with the error that put the account into
                // Failed.
                _openwaiters.Complete(failed.Error, null);
                // Parked transaction triggers will not see Ready again, so they get the same error.
                _readywaiters.Complete(failed.Error, null);
            }
            else if (snew is Final)
            {
                // NOTE: there is no _readywaiters.Complete() in this method since
                //       that may complete a waiter out-of-sequence, i.e. before
                //       a deferred transaction callback was processed for example.
                //
                _openwaiters.Complete(new ObjectDisposedException(nameof(AccountBase)), null);
            }
        }

        /// <summary>
        /// Moves the account from Initial to Loading and parks the request until the account
        /// settles; an Open while already Ready completes at once.
        /// </summary>
        private void ProcessOpen(OpenEvent e)
        {
            var waiting = false;
            Exception error = null;

            try
            {
                // The first Open starts loading; later Opens during Loading simply join the wait
                // queue.
                if (State is Initial)
                {
                    SetState(new Loading());
                }

                if (State is Loading)
                {
                    // If the queue does not take the event, it is completed directly below so the
                    // caller never waits forever.
                    waiting = _openwaiters.Enqueue(e);
                }
                else if (State is Ready)
                {
                    // alreay in ready state
                    //
                }
                else
                    throw new InvalidOperationException($"E4568-04: cannot open account in state [{State}].");
            }
            catch (Exception x)
            {
                error = x;
            }

            // Covers success when already Ready, any rejection, and an event the queue did not
            // take.
            if (!waiting)
            {
                e.Complete(error);
            }
        }

        /// <summary>
        /// Once the subclass has loaded storage, the presence of a manifest decides between an
        /// existing account and a new one.
        /// </summary>
        private void ProcessLoadComplete(LoadCompleteEvent e)
        {
            if (State is Loading)
            {
                // A book without a manifest means nothing was stored yet, so the account goes to
                // Creating and CreateWork builds the first block.
                if (Book.IsManifestAvailable)
                {
                    SetState(new Ready());
                }
                else
                {
                    SetState(new Creating());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// After creation the new manifest block is normally still unsaved, which sends the account
        /// to Writing before Ready.
        /// </summary>
        private void ProcessCreateComplete(CreateCompleteEvent e)
        {
            if (State is Creating)
            {
                if (Book.IsManifestAvailable)
                {
                    if (Book.HasUnsavedBlocks)
                    {
                        SetState(new Writing());
                    }
                    else
                    {
                        SetState(new Ready());
                    }
                }
                else
                {
                    // Creation finished without a manifest in the book, so the account is driven
                    // into Failed through the error handler.
                    QueueEvent(new ErrorEvent(new InvalidOperationException("E4569-02: account creation did not initialize account-book.")));
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        private void ProcessManifestItems(GetManifestItemsEvent e)
        {
            e.Complete(new NotImplementedException("R5084-21: TODO: ProcessManifestItems"));
        }

        /// <summary>
        /// Accepts a transfer only in Ready and switches to TransferInProgress at once, so a second
        /// transfer or receive is rejected until this one settles.
        /// </summary>
        private void ProcessTransfer(TransferEvent e)
        {
            var processing = false;
            Exception er = null;
            try
            {
                if (State is Ready)
                {
                    SetState(new TransferInProgress());

                    // TransferWork runs off the event loop; its continuation turns the outcome,
                    // success or fault, into a TransactionCompleteEvent.
                    Task.Factory.StartNew(() =>
                    {
                        return TransferWork(e).ContinueWith(t => TransferComplete(t, e));
                    });
                    // From here the event is completed later through TransactionCompleteEvent, not
                    // in this handler.
                    processing = true;
                }
                else
                    throw new InvalidOperationException($"E4569-08: transfer not allowed in state [{State}].");
            }
            catch (Exception x)
            {
                er = x;
            }
            if (!processing)
            {
                e.Complete(er);
            }
        }

        /// <summary>
        /// Same pattern as ProcessTransfer, with ReceiveInProgress as the busy state and
        /// ReceiveWork as the job.
        /// </summary>
        private void ProcessReceive(ReceiveEvent e)
        {
            var processing = false;
            Exception er = null;
            try
            {
                if (State is Ready)
                {
                    SetState(new ReceiveInProgress());
                    Task.Factory.StartNew(() =>
                    {
                        return ReceiveWork(e).ContinueWith(t => ReceiveComplete(t, e));
                    });
                    processing = true;
                }
                else
                    throw new InvalidOperationException($"E4570-07: receive not allowed in state [{State}].");
            }
            catch (Exception x)
            {
                er = x;
            }
            if (!processing)
            {
                e.Complete(er);
            }
        }

        /// <summary>
        /// Inquiries leave the state at Ready, so they do not block transfers or receives.
        /// </summary>
        private void ProcessInquiry(InquiryEvent e)
        {
            var processing = false;
            Exception er = null;
            try
            {
                if (State is Ready)
                {
                    // InquiryWork is async void: it returns at its first await and completes the
                    // event itself, catching its own failures into the CoinInfo result.
                    InquiryWork(e);
                    processing = true;
                }
                else
                {
                    throw new InvalidOperationException($"E5070-25: inquiry not allowed in state [{State}].");
                }
            }
            catch (Exception x)
            {
                er = x;
            }
            if (!processing)
            {
                e.Complete(er);
            }
        }

        /// <summary>
        /// Ends a transfer or receive: a failed trigger is completed immediately, a successful one
        /// is parked until Ready.
        /// </summary>
        private void ProcessTransactionComplete(TransactionCompleteEvent e)
        {
            // A failed transaction does not fail the account; the state still returns below to
            // Writing or Ready.
            if (e.Error != null)
            {
                e.Trigger.Complete(e.Error);
            }
            else
            {
                // Parking the trigger means Transfer or Receive resolves only after any new block
                // has been written.
                _readywaiters.Enqueue(e.Trigger);
            }
            // Any unsaved block, usually the one just added by LoadBlocks, is written first;
            // otherwise the account goes straight to Ready.
            if (State is TransferInProgress ||
                State is ReceiveInProgress)
            {
                if (Book.HasUnsavedBlocks)
                {
                    SetState(new Writing());
                }
                else
                {
                    SetState(new Ready());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// WriteWork has persisted the blocks, so the account goes back to Ready, which releases
        /// open and transaction waiters.
        /// </summary>
        private void ProcessWriteComplete(WriteCompleteEvent e)
        {
            if (State is Writing)
            {
                SetState(new Ready());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Any processing error moves the account into Failed once; errors arriving in Failed or
        /// Final are only reported as unhandled.
        /// </summary>
        private void ProcessError(ErrorEvent e)
        {
            if (State is Failed ||
                State is Final)
            {
                ReportUnhandledEvent(e);
            }
            else
            {
                // The pruned error is the one logged, stored in Failed and passed to every waiter.
                var error = e.Error.PruneToSignificant();

                Warning(true, $"W4568-05: account processing error: {error.Message}", error);

                SetState(new Failed(error));
            }
        }

        /// <summary>
        /// The state classes carry no data and serve as type markers tested with "is"; only Failed
        /// holds a value.
        /// </summary>
        protected class Loading : StateBase
        {
            public Loading() { }
        }

        protected class Creating : StateBase
        {
            public Creating() { }
        }

        protected class Ready : StateBase
        {
            public Ready() { }
        }

        protected class TransferInProgress : StateBase
        {
            public TransferInProgress() { }
        }

        protected class ReceiveInProgress : StateBase
        {
            public ReceiveInProgress() { }
        }

        protected class Writing : StateBase
        {
            public Writing() { }
        }

        /// <summary>
        /// Holds the error that OnEnterState hands to the open and ready waiters.
        /// </summary>
        protected class Failed : StateBase
        {
            public Exception Error { get; }
            public Failed(Exception error) => Error = error;
        }

        /// <summary>
        /// The int result is not used; Open exposes only the plain Task.
        /// </summary>
        protected class OpenEvent : WaitableEventTaskBase<int>
        {
            public OpenEvent() { }
        }

        protected class LoadCompleteEvent : EventBase
        {
            public LoadCompleteEvent() { }
        }

        protected class CreateCompleteEvent : EventBase
        {
            public CreateCompleteEvent() { }
        }

        protected class GetManifestItemsEvent : WaitableEventTaskBase<ManifestItem[]>
        {
            public GetManifestItemsEvent() { }
        }

        protected class TransferEvent : WaitableEventTaskBase<TransferMessage>
        {
            public Amount[] Amount { get; }
            public ReferenceElement[] References { get; }

            public TransferEvent(Amount[] amount, ReferenceElement[] references = null)
            {
                Amount = amount;
                References = references;
            }
        }

        /// <summary>
        /// Carries the original Transfer or Receive event as Trigger, plus the failure if the work
        /// faulted (null on success).
        /// </summary>
        protected class TransactionCompleteEvent : EventBase
        {
            public WaitableEvent Trigger { get; }
            public Exception Error { get; }
            public TransactionCompleteEvent(WaitableEvent trigger, Exception error)
            {
                Trigger = trigger;
                Error = error;
            }
        }

        /// <summary>
        /// With DecodeOnly set, ReceiveWork only recovers the coin's vouchers and sender block key
        /// and adds no block.
        /// </summary>
        protected class ReceiveEvent : WaitableEventTaskBase<TransferMessage>
        {
            public TransferMessage Message { get; }
            public bool DecodeOnly { get; }

            public ReceiveEvent(TransferMessage message, bool decodeonly)
            {
                Message = message;
                DecodeOnly = decodeonly;
            }
        }

        /// <summary>
        /// The coin bytes travel as the event parameter and are exposed as Coin.
        /// </summary>
        protected class InquiryEvent : WaitableEventTaskBase<byte[], CoinInfo>
        {
            public byte[] Coin => Parameters;

            public InquiryEvent(byte[] parameters) : base(parameters)
            {
            }
        }

        protected class WriteCompleteEvent : EventBase
        {
            public WriteCompleteEvent() { }
        }

        /// <summary>
        /// Queued by the background jobs and by ProcessCreateComplete; handled by ProcessError.
        /// </summary>
        protected class ErrorEvent : EventBase
        {
            public readonly Exception Error;
            public ErrorEvent(Exception error) => Error = error;
        }

        /// <summary>
        /// The returned task completes when the account reaches Ready, or faults with the Failed
        /// error or ObjectDisposedException on Final.
        /// </summary>
        public Task Open() => QueueEvent(new OpenEvent()).Task;

        public IEnumerable<IBlockInfo> GetBlocks(Func<IBlockInfo, bool> filter = null) => Book.GetBlocks(filter);

        public Task<TransferMessage> Receive(TransferMessage message, bool decodeonly = false) => QueueEvent(new ReceiveEvent(message, decodeonly)).Task;

        public Task<TransferMessage> Transfer(params Amount[] amount) => QueueEvent(new TransferEvent(amount)).Task;

        /// <summary>
        /// Copies both sequences into arrays before queuing, so later changes to the caller's
        /// collections do not reach the transfer.
        /// </summary>
        public Task<TransferMessage> Transfer(IEnumerable<ReferenceElement> references, IEnumerable<Amount> amount)
        {
            // A null amount throws here, before anything is queued; null references are allowed
            // and stay null.
            amount = amount ?? throw new ArgumentNullException(nameof(amount));

            return QueueEvent(new TransferEvent(amount.ToArray(), references?.ToArray())).Task;
        }

        /// <summary>
        /// The task does not fault for a bad coin; the failure is reported in CoinInfo.Error.
        /// </summary>
        public Task<CoinInfo> InquireCoin(byte[] coin) => QueueEvent(new InquiryEvent(coin)).Task;

        /// <summary>
        /// Runs on the thread pool after entering Loading and reports back only through queued
        /// events.
        /// </summary>
        private void LoadWork()
        {
            try
            {
                LoadOverride();

                QueueEvent<LoadCompleteEvent>(new LoadCompleteEvent());
            }
            catch (Exception x)
            {
                // Any load failure is wrapped so the Failed state shows it as an account loading
                // error with the cause inside.
                x = new AccountLoadingException("E5084-10: MIBEVIA account loading failed.", x);

                QueueEvent<ErrorEvent>(new ErrorEvent(x));
            }
        }

        protected abstract void LoadOverride();

        /// <summary>
        /// Persists every block not yet marked as persisted, then reports completion even when none
        /// were found.
        /// </summary>
        private void WriteWork()
        {
            try
            {
                // Blocks added in Creating, TransferInProgress or ReceiveInProgress are
                // unpersisted; blocks added while Loading are not.
                List<IBlockInfo> infos = Book.GetBlocks(b => !b.IsPersisted);

                if (infos.Count > 0)
                {
                    var adds = (from e in infos select e.Block);

                    WriteOverride(adds);

                    // Marked persisted only after WriteOverride returns; if it throws, the blocks
                    // stay unpersisted and the account goes to Failed.
                    Book.SetPersisted(infos);
                }

                QueueEvent<WriteCompleteEvent>(new WriteCompleteEvent());
            }
            catch (Exception x)
            {
                QueueEvent<ErrorEvent>(new ErrorEvent(x));
            }
        }

        protected abstract void WriteOverride(IEnumerable<Block> blocks);

        /// <summary>
        /// Validates each block against the current balance and appends it; a failure stops the
        /// loop, and blocks already added remain.
        /// </summary>
        protected async Task LoadBlocks(params Block[] blocks)
        {
            foreach (var block in blocks)
            {
                // Signatures are checked before adding, so the balance used is the one before this
                // block.
                await ValidateBlockSignatures(block);

            if (State is Creating ||
                State is TransferInProgress ||
                State is ReceiveInProgress)
                {
                    // New blocks made during creation or a transaction are marked unpersisted so
                    // WriteWork saves them.
                    Book.AddBlock(block, false);
                }
                else if (State is Loading)
                {
                    // Blocks added while Loading are marked persisted since they are not written
                    // again.
                    Book.AddBlock(block, true);
                }
                else
                    throw new InvalidOperationException($"E4569-10: cannot add block in state [{State}].");
            }
        }

        /// <summary>
        /// Resolves a signer credential for signature checks: the account's own credential when it
        /// matches, otherwise the scheme service lookup.
        /// </summary>
        protected async Task<ICredential> CredentialLookup(CredentialData argument)
        {
            if (SecurityConverter.Match(Credential, argument))
            {
                return Credential;
            }

            return await SchemeService.CredentialLookup(argument);
        }

        /// <summary>
        /// Signs the block as it currently stands, so records, sequence and previous link must be
        /// set before this call.
        /// </summary>
        private Signature ComputeAccountSignature(Block block)
        {
            var timestamp = UniqueTimeSource.GetUniqueTime();

            var formatter = new SignatureFormatter()
                    .WithAccountSelector(AccountSelector)
                    .WithTimestamp(timestamp)
                    .WithSignerCertificate(true)
                    .WithScheme(Scheme)
                    .WithBlock(block);

            // The account signature binds the selector, a unique timestamp, the signer
            // certificate, the scheme and the block.
            var signature = formatter.ComputeSignature(Credential, SignatureKind.Account);

            Trace(ShowSigning, $"M4570-10: block #{block.Sequence} account signature:", ObjectDebugFormatter.ToDebugString(signature));

            return signature;
        }

        /// <summary>
        /// Throws AccountValidationException with the validator's error when any signature in the
        /// block fails.
        /// </summary>
        private async Task ValidateBlockSignatures(Block block)
        {
            // The accumulator starts from the current balance and applies this block's records, so
            // the validator checks the balance the block leads to rather than the one before it.
            var baccu = new BalanceAccumulator(Balance);

            baccu.WithRecords(block.Records);

            BlockSignatureStatus sigstat = await new BlockSignatureValidator(CredentialLookup, BlockValidationMode.AccountBook)
                                                    .WithBalanceAmounts(baccu.Amounts)
                                                    .WithScheme(Scheme)
                                                    .WithBlock(block)
                                                    .VerifySignatures();
            if (sigstat.IsValid == false)
            {
                throw new AccountValidationException($"E5064-26: account validation failed at block #{block.Sequence}.", sigstat.Error);
            }
        }

        /// <summary>
        /// Allowed only in Initial; a null or empty sequence is ignored, keeping any items given
        /// earlier.
        /// </summary>
        private void SetManifestItems(IEnumerable<ManifestItem> value)
        {
            Check(State is Initial);

            if (value?.Any() == true)
            {
                _givenmanifestitems = value.ToArray();
            }
        }

        private IEnumerable<ManifestItem> GetManifestItems()
        {
            var res = QueueEvent(new GetManifestItemsEvent()).WaitAndValidate();
            return res.Result;
        }

        /// <summary>
        /// Builds, signs and joins the first block of a new account, then adds it to the book in
        /// the Creating state.
        /// </summary>
        protected async void CreateWork()
        {
            try
            {
                var manifest = new ManifestRecord()
                {
                    PublicKey = SecurityConverter.GetCredentialData(Credential),
                    AccountSelector = AccountSelector,
                    ManifestItems = _givenmanifestitems?.ToList(),
                };

                var block = new Block()
                {
                    Records = new List<Record>()
                    {
                        manifest,
                    },
                };
                // The account signature is computed over a block whose signature list is not yet
                // assigned, and it is then the block's only signature.
                block.Signatures = new List<Signature>()
                {
                    ComputeAccountSignature(block)
                };

                // The minter's signatures are appended to the returned block; joining must happen
                // before LoadBlocks so the block carries them when validated.
                block = await Minter_JOIN(block, manifest);

                // Runs in Creating, so the manifest block is added as unpersisted and
                // ProcessCreateComplete then moves to Writing.
                await LoadBlocks(block);

                QueueEvent<CreateCompleteEvent>(new CreateCompleteEvent());
            }
            catch (Exception x)
            {
                QueueEvent<ErrorEvent>(new ErrorEvent(x));
            }
        }

        /// <summary>
        /// Builds a transfer block, gathers validator and minter signatures, adds it to the book
        /// and returns the message the receiver needs.
        /// </summary>
        private async Task<TransferMessage> TransferWork(TransferEvent e)
        {
            // prepare block
            //
            var record = new TransferRecord()
            {
                Vouchers = e.Amount.ToList(),
                References = e.References?.ToList(),
            };

            // Fails through Check if the book does not allow a transfer; otherwise the block
            // continues the chain after the last one.
            var block = BlockPrepare(record);
            // The account signs before the validators, so the validators see the signed block.
            block = block.WithSignature(ComputeAccountSignature(block));

            // validate block
            //
            block = await ValidationWork(block);

            // compute the content-item
            //
            var bs = SecurityConverter.GetBlockTBSHash(block);
            // The 32-byte coin secret is random for each transfer and travels to the receiver only
            // inside the encoded coin.
            var coinsecret = SecurityConverter.CreateRandomBytes(32);
            var doa = record.Vouchers.ComputeDigestOfAmounts();
            // The sender token ties the secret to this block hash and this voucher digest;
            // ReceiveWork derives it the same way to melt the coin.
            var sendertoken = CoinComputations.GetSenderCoinToken(coinsecret, bs, doa);
            // The payload is encrypted with the coin secret and block hash, so a receiver holding
            // the coin can recover the vouchers through the minter.
            var payload = CoinComputations.EncryptCoinPayload(coinsecret, bs, record);

            // mint the vouchers
            //
            var response = await Minter_MINT(block, bs, payload, sendertoken, doa);
            // The minter token from the response is encoded into the coin together with the coin
            // secret.
            var mintertoken = response.MinterToken;
            block = block.WithSignatures(response.Signatures);

            // add coin-attribute with minter-token
            //
            var coin = new TransferCoin()
            {
                Coin = CoinComputations.EncodeTransferCoin(coinsecret, mintertoken),
            };
            // The coin is attached as a block attribute after minting, since the minter token is
            // only known then.
            block = block.WithAttribute(coin);

            // Runs in TransferInProgress, so the block is added unpersisted and written before the
            // caller's task completes.
            await LoadBlocks(block);

            return new TransferMessage()
            {
                BlockIdentifier = bs,
                Vouchers = record.Vouchers,
                References = record.References,
                Coin = coin.Coin,
            };
        }

        /// <summary>
        /// Calls every validator the scheme service selects, in parallel; one failure faults the
        /// whole step.
        /// </summary>
        private async Task<Block> ValidationWork(Block block)
        {
            var validators = await SchemeService.SelectValidators();

            Trace(Verbose, $"M4571-38: calling {validators.Length} validator(s) ...");

            var tasks = (from v in validators select ValidatorInvoke(v, block));

            // Task.WhenAll keeps the validator order, so the signatures are appended in the same
            // order the validators were selected.
            var signatures = await Task.WhenAll(tasks);

            block = block.WithSignatures(signatures);

            return block;
        }

        /// <summary>
        /// Sends the book's whole block chain plus the new block, and keeps only the first
        /// signature of the response (null when there is none).
        /// </summary>
        private async Task<Signature> ValidatorInvoke(IValidatorService validator, Block block)
        {
            var request = new ValidationRequest()
            {
                Blocks = (from i in Book.GetBlocks() select i.Block).Concat(new Block[] { block }).ToList()
            };

            var response = await validator.Validate(request);

            return response.Signatures?.FirstOrDefault();
        }

        /// <summary>
        /// Records the task result on the event only on success; on failure the task's
        /// AggregateException becomes the transaction error.
        /// </summary>
        private void TransferComplete(Task<TransferMessage> task, TransferEvent e)
        {
            Exception error = null;
            if (task.Exception is Exception x)
            {
                error = x;
            }
            else
            {
                e.Result = task.Result;
            }
            QueueEvent<TransactionCompleteEvent>(new TransactionCompleteEvent(e, error));
        }

        /// <summary>
        /// Recovers the vouchers and sender block key of an incoming coin and, unless DecodeOnly,
        /// books them as a receive block countersigned by the minter.
        /// </summary>
        private async Task<TransferMessage> ReceiveWork(ReceiveEvent e)
        {
            var vouchers = e.Message.Vouchers;
            var erefs = e.Message.References;
            var senderblockkey = e.Message.BlockIdentifier;

            var coin = CoinComputations.DecodeTransferCoin(e.Message.Coin);

            // A message without vouchers or a sender block key is completed from the minter's
            // record of the coin.
            if (vouchers == null || senderblockkey == null)
            {
                Warning(true, $"M5077-14: coin information unavailable, inquire ...");

                // A melt with no block and no sender token only asks the minter about the coin.
                MeltResponse response = await Minter_MELT(null, null,  coin.MinterToken);

                Trace(true, LogSeverity.pimp, $"M5089-14: coin information response:", ObjectDebugFormatter.ToDebugString(response));

                senderblockkey = response.SenderBlockKey;

                Check(senderblockkey != null, message: "E5090-06: sender block-key missing.");

                // The coin's sender secret with the sender block key decrypts the payload that
                // TransferWork encrypted.
                CoinPayload payload = CoinComputations.DecryptCoinPayload(coin.SenderSecret, senderblockkey, response.Payload);

                vouchers = payload.Vouchers;
                erefs = payload.References;
            }

            // prepare block
            //
            if (e.DecodeOnly == false)
            {
                var record = new ReceiveRecord()
                {
                    SenderBlock = senderblockkey,
                    Vouchers = vouchers,
                    References = erefs,
                };

                // Receive blocks are numbered and linked like transfer blocks and are subject to
                // the same Check on the book.
                var block = BlockPrepare(record);
                block = block.WithSignature(ComputeAccountSignature(block));

                // notify minter about the melt-out
                //
                var doa = AmountConverter.ComputeDigestOfAmounts(vouchers);
                // Derived the same way the sender did in TransferWork, from the secret, the sender
                // block key and the digest of the same vouchers.
                byte[] sendertoken = CoinComputations.GetSenderCoinToken(coin.SenderSecret,
                                                              senderblockkey,
                                                              doa);
                // This melt carries the receive block and its signatures; the minter's signatures
                // in the response are appended before the block is added.
                var response = await Minter_MELT(block, sendertoken, coin.MinterToken);

                // add receive-block
                //
                block = block.WithSignatures(response.Signatures);

                // Runs in ReceiveInProgress, so the block is added unpersisted and written before
                // the caller's task completes.
                await LoadBlocks(block);
            }

            // Returned in both modes, with the vouchers and sender block key filled in even if the
            // incoming message lacked them.
            return new TransferMessage()
            {
                Coin = e.Message.Coin,
                BlockIdentifier = senderblockkey,
                Vouchers = vouchers,
                References = erefs,
            };
        }

        private void ReceiveComplete(Task<TransferMessage> task, ReceiveEvent e)
        {
            Exception error = null;
            if (task.Exception is Exception x)
            {
                error = x;
            }
            else
            {
                e.Result = task.Result;
            }
            QueueEvent<TransactionCompleteEvent>(new TransactionCompleteEvent(e, error));
        }

        /// <summary>
        /// Asks the minter about a coin and always completes the event with a CoinInfo; failures
        /// end up in CoinInfo.Error instead of faulting the task.
        /// </summary>
        private async void InquiryWork(InquiryEvent e)
        {
            Exception error = null;
            CoinInfo info;

            try
            {
                // Decoding splits the coin into the sender secret and the minter token; a
                // malformed coin lands in the catch below.
                CoinTransferToken coin = CoinComputations.DecodeTransferCoin(e.Coin);

                // Inquire the current status of the coin at the minter's registry
                //
                var response = await Minter_MELT(null, null, coin.MinterToken);

                // Construct coin-info from inquiry response.
                //
                info = new CoinInfo()
                {
                    DigestOfVouchers = response.DigestOfVouchers,
                    SenderBlockKey = response.SenderBlockKey,
                    ProtectedPayload = response.Payload,
                };

                // Decrypt the coin-payload using the sender-secret portion of the coin,
                // if the sender has decrypted the payload.
                //
                if (info.SenderBlockKey != null && 
                    info.ProtectedPayload != null)
                {
                    // Decryption is attempted only when the minter returned both the sender block
                    // key and the protected payload.
                    info.Payload = CoinComputations.DecryptCoinPayload(coin.SenderSecret, info.SenderBlockKey, info.ProtectedPayload);
                }

                // The coin is assumed avaialable if the payload is decrypted.
                //
                info.IsAvailable = info.Payload != null;

                // If the minter returned a record, then the coin was consumed.
                //
                info.WasConsumed = response.WasConsumed;

                // The coin-info qualifies as complete request result.
                //
                e.Result = info;
            }
            catch (Exception x)
            {
                // The coin-info indicates error state if any exception was thrown 
                // during inquiry processing.
                //
                Warning(true, "W5070-30: inquiry request error, assume COIN invalid:", x);

                // On any failure the result holds only the exception, so IsAvailable and
                // WasConsumed keep their defaults.
                info = new CoinInfo()
                {
                    Error = x,
                };
            }

            // Set result, complete task.
            //
            e.Result = info;

            // The error passed here stays null on both paths, so the event is always completed as
            // successful.
            e.Complete(error);
        }

        /// <summary>
        /// Sends the new account's block hash, manifest items and its account signatures to a
        /// minter, and returns the block with the minter's signatures appended.
        /// </summary>
        private async Task<Block> Minter_JOIN(Block block, ManifestRecord manifest)
        {
            // select minter and prepare request
            //
            var request = new JoinRequest()
            {
                First = SecurityConverter.GetBlockTBSHash(block),
                ManifestItems = manifest.ManifestItems,
                Signatures = (from s in block.Signatures where s.Kind == SignatureKind.Account select s).ToList(),
            };
            var minter = await SchemeService.SelectMinter();

            // invoke request, process response
            //
            var response = await minter.Join(request);

            block = block.WithSignatures(response.Signatures);

            return block;
        }

        /// <summary>
        /// Asks a minter to mint for a transfer block; Last links to the previous block and Next is
        /// the new block's hash.
        /// </summary>
        private async Task<MintResponse> Minter_MINT(Block block, byte[] next, byte[] payload, byte[] sendertoken, byte[] digestofvouchers)
        {
            // The digest of balance is taken over the balance after applying this block's records,
            // the same post-block view that ValidateBlockSignatures uses.
            byte[] dob = new BalanceAccumulator(Balance)
                .WithRecords(block.Records)
                .Amounts.ComputeDigestOfAmounts();

            // select minter and prepare request
            //
            var minter = await SchemeService.SelectMinter();

            // invoke request, process response
            //
            var request = new MintRequest()
            {
                Signatures = block.Signatures?.ToList(),
                Last = block.Previous,
                Next = next,
                DigestOfBalance = dob,
                DigestOfVouchers = digestofvouchers,
                Payload = payload,
                SenderToken = sendertoken,
            };

            // The response carries the minter token and the minter signatures that TransferWork
            // adds to the block.
            var response = await minter.Mint(request);

            return response;
        }

        /// <summary>
        /// With a null block, Next and Signatures are null and the call is an inquiry; with a
        /// block, it is a melt for a receive.
        /// </summary>
        private async Task<MeltResponse> Minter_MELT(Block block, byte[] sendertoken, byte[] mintertoken)
        {
            var request = new MeltRequest()
            {
                Next = block != null ? SecurityConverter.GetBlockTBSHash(block) : null,
                SenderToken = sendertoken,
                MinterToken = mintertoken,
                Signatures = block?.Signatures,
            };
            var minter = await SchemeService.SelectMinter();

            var response = await minter.Melt(request);
            return response;
        }

        /// <summary>
        /// The credential may only change in Initial; any later set throws
        /// InvalidOperationException.
        /// </summary>
        private void SetCredential(ICredential value)
        {
            if (State is Initial)
                _credential = value;
            else
                throw new InvalidOperationException($"E4568-06: cannot set credential in state [{State}].");
        }

        /// <summary>
        /// Refused once the account has left Initial or the selector has already been derived from
        /// the old label.
        /// </summary>
        private void SetLabel(string argument)
        {
            if (!(State is Initial) || _accountselector.IsValueCreated)
            {
                throw new InvalidOperationException("E5075-08: label cannot be set at this time.");
            }
            _label = argument;
        }

        /// <summary>
        /// Turns a finished creation task into an ErrorEvent on fault, or a CreateCompleteEvent
        /// otherwise.
        /// </summary>
        private void CreateComplete(Task task)
        {
            if (task.Exception is Exception x)
            {
                QueueEvent<ErrorEvent>(new ErrorEvent(x));
            }
            else
            {
                QueueEvent<CreateCompleteEvent>(new CreateCompleteEvent());
            }
        }

        /// <summary>
        /// Starts a block that follows the book's last block, e.g. with LastSequence 4 the new
        /// block gets Sequence 5 and Previous set to the last block ID.
        /// </summary>
        private Block BlockPrepare(params Record[] records)
        {
            // Fails with the generic account CHECK error when the book does not allow a new
            // transaction block.
            Check(Book.CanTransfer);

            return new Block()
            {
                Sequence = Book.LastSequence + 1,
                Previous = Book.LastBlockID,
                Records = records.ToList(),
            };
        }

        /// <summary>
        /// Returns length bytes filled from the platform's cryptographic random number generator.
        /// </summary>
        private byte[] GetRandomNonce(int length)
        {
            byte[] nonce = new byte[length];
            System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(nonce);
            return nonce;
        }

        /// <summary>
        /// A shared empty array, so no new zero-length array is allocated for each use.
        /// </summary>
        protected static readonly Signature[] NoSignatures = new Signature[0];
    }
}
