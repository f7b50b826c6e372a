using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test.Data;
using Common;
using Common.Stateful;

namespace Applications.Chat.Services.Wallet.Test
{
   /// <summary>
   /// Functions as an atomic file access provider for the test voucher scheme.
   /// </summary>
   /// <remarks>
   /// This object's behavior is designed to prevent bad updates from being made to the underlying
   /// file(s) that hold the voucher data. It makes each write operation individually atomic and,
   /// more importantly, serialzes them so that they cannot be interleaved or otherwise clobber
   /// each other as wemight encounter if we were simply to write the minter data directly from
   /// whatever source or awaiter wants to make the changes.
   /// </remarks>
   internal class TestSchemeRepository
      : StatefulObject
   {
      /// <summary>
      /// Gets the path to the storage directory for this repository.
      /// </summary>
      public string StoragePath { get; }

      /// <summary>
      /// One shared history file for all accounts, appended one line per record.
      /// </summary>
      private string HistoryFilePath => Path.Combine(StoragePath, "scheme-history.txt");

      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="storagepath"></param>
      public TestSchemeRepository(string storagepath)
      {
         StoragePath = storagepath;
         _records = new List<HistoryRecord>();
         _readywaiters = new WaitableEventQueue<WaitableEvent>();
         _activecoins = new Dictionary<string, HistoryRecord>();

         // primary event processors
         AddHandler<LoadCompleteEvent>(ProcessLoadComplete);
         AddHandler<MintEvent>(ProcessCreateCoin);
         AddHandler<MeltEvent>(ProcessConsumeCoin);
         // Inquiries go through the generic Dispatch, which follows the same Loading/Ready rules
         // as the mint and melt processors.
         AddHandler<InquireEvent>(e => Dispatch(e, InquireWork));

         // sink event processors
         AddHandler<ErrorEvent>(ProcessError);
      }

      protected void Check(bool condition, string message = null)
      {
         if (!condition)
         {
            throw new ApplicationException(message ?? "E4593-11: test repository check.");
         }
      }

      public Task<TS4590MintResult> Mint(TS4590MintParameters p)
      {
         return QueueEvent<MintEvent>(new MintEvent(p)).Task;
      }

      public Task<TS4590CoinInquiryResult> InquireCoin(TS4590CoinParameters p)
      {
         return QueueEvent<InquireEvent>(new InquireEvent(p)).Task;
      }

      public Task<TS4590CoinConsumeResult> ConsumeCoin(TS4590CoinParameters p)
      {
         var e = new MeltEvent(p);
         return QueueEvent<MeltEvent>(e).Task;
      }

      #region State (FSM) dispatchers

      protected override void OnEnterState(StateBase snew)
      {
         base.OnEnterState(snew);

         switch (snew)
         {
            case Loading sload:
               // The load result comes back as a queued event, so the Ready transition happens on
               // the event queue, never on the loading task.
               LoadWork().ContinueWith(LoadComplete);
               break;

            case Ready sready:
               // Requests queued during loading are re-queued so they are handled now that the
               // history is in memory.
               _readywaiters.Requeue(e => QueueEvent(e));
               break;

            case Failed sfail:
               // Requests waiting on a load that failed are completed with the load error instead
               // of hanging.
               _readywaiters.Requeue(e => e.Complete(sfail.Error));
               break;
         }
      }

      /// <summary>
      /// Brings the object online.
      /// </summary>
      private void Initialize()
      {
         // The first request starts loading; later ones see Loading or Ready and do not restart
         // it.
         if (State is Initial)
         {
            SetState(new Loading());
         }
      }

      /// <summary>
      /// Dispatches the given event to its worker.
      /// </summary>
      /// <typeparam name="E">The event type.</typeparam>
      /// <param name="e">The event instance to be dispatched.</param>
      /// <param name="handler">The event handling function.</param>
      private void Dispatch<E>(E e, Func<E, Task> handler) where E : WaitableEvent
      {
         bool queued = false;
         Exception block = null;

         try
         {
            Initialize();

            // during loading queued to wait on ready
            if (State is Loading)
            {
               // If the enqueue is refused, queued stays false and the event completes below with
               // a null error.
               queued = _readywaiters.Enqueue(e);
            }

            // when ready, dispatch to the handler
            else if (State is Ready)
            {
               // The event completes with the handler's exception, or with null once the handler
               // succeeds.
               handler(e).ContinueWith(t =>
               {
                  e.Complete(t.Exception);
               });
               queued = true;
            }

            // unable to handle in current state
            else
            {
               // Any other state, such as Failed, completes the event at once with this error.
               throw new InvalidOperationException($"E4593-10: cannot dispatch [{e}] in state [{State}].");
            }
         }
         catch (Exception x)
         {
            block = x;
         }

         // if not queued, signal completion with exception
         if (!queued)
         {
            e.Complete(block);
         }
      }

      private void ProcessCreateCoin(MintEvent e)
      {
         bool queued = false;
         Exception block = null;

         try
         {
            Initialize();

            // during loading queued to wait on ready
            if (State is Loading)
            {
               queued = _readywaiters.Enqueue(e);
            }

            // when ready, dispatch to the handler
            else if (State is Ready)
            {
               CreateCoinWork(e).ContinueWith(t =>
               {
                  e.Complete(t.Exception);
               });
               queued = true;
            }

            // unable to handle in current state
            else
            {
               throw new InvalidOperationException($"E4593-10: cannot create coin in state [{State}].");
            }
         }
         catch (Exception x)
         {
            block = x;
         }

         // if not queued, signal completion with exception
         if (!queued)
         {
            e.Complete(block);
         }
      }

      private void ProcessInquire(InquireEvent e)
      {

      }

      private void ProcessConsumeCoin(MeltEvent e)
      {
         bool queued = false;
         Exception block = null;

         try
         {
            Initialize();

            // during loading queued to wait on ready
            if (State is Loading)
            {
               queued = _readywaiters.Enqueue(e);
            }

            // when ready, dispatch to the handler
            else if (State is Ready)
            {
               ConsumeCoinWork(e).ContinueWith(t =>
               {
                  e.Complete(t.Exception);
               });
               queued = true;
            }

            // unable to handle in current state
            else
            {
               throw new InvalidOperationException($"E4593-10: cannot create coin in state [{State}].");
            }
         }
         catch (Exception x)
         {
            block = x;
         }

         // if not queued, signal completion with exception
         if (!queued)
         {
            e.Complete(block);
         }
      }

      /// <summary>
      /// Processes the LoadCompleteEvent by updating the object state.
      /// </summary>
      /// <param name="e">The event to process.</param>
      /// <remarks>
      /// This event is injected by the LoadComplete method after the loading
      /// task has been completed by other events combining to make it so.
      /// </remarks>
      private void ProcessLoadComplete(LoadCompleteEvent e)
      {
         switch (State)
         {
            case Loading sload:
               // History is rebuilt before switching to Ready, so requests re-queued on entering
               // Ready see every loaded coin.
               HistoryLoad(e.Result);
               SetState(new Ready());
               break;

            default:
               ReportUnhandledEvent(e);
               break;
         }
      }

      /// <summary>
      /// Handles the ErrorEvent by moving object to a failure state.
      /// </summary>
      /// <param name="e">The event to handle.</param>
      /// <remarks>
      /// Note this processing depends on being able to acquire the state lock while handling
      /// the specified event. This is because the dispatchers above use the inverse approach,
      /// first acquiring the state lock, then distributing their events. This inversion may
      /// still produce a deadlock, but it is unlikely at this point because the queuing primitives
      /// do not actively wait on the state lock.
      /// </remarks>
      private void ProcessError(ErrorEvent e)
      {
         if (State is Final
             || State is Failed)
         {
            ReportUnhandledEvent(e);
         }
         else
         {
            // Moving to Failed completes every waiting request with this error; later requests are
            // rejected by the dispatchers.
            Exception error = e.Error.PruneToSignificant();
            Warning(true, $"E4593-13: repository failed: {error.Message}");
            SetState(new Failed(error));
         }
      }

      #endregion
      #region State (FSM) states

      private class Loading : StateBase
      {
      }

      private class Ready : StateBase
      {
      }

      private class Failed : StateBase
      {
         public Exception Error { get; }

         public Failed(Exception error)
         {
            Error = error;
         }
      }
      #endregion
      #region Events

      protected class ErrorEvent : EventBase
      {
         public readonly Exception Error;

         public ErrorEvent(Exception error)
         {
            Error = error;
         }
      }

      private class LoadCompleteEvent : EventBase
      {
         /// <summary>
         /// Gets the result of the load operation.
         /// </summary>
         public HistoryRecord[] Result { get; }

         /// <summary>
         /// Constructor.
         /// </summary>
         /// <param name="result">The result to be forwarded.</param>
         public LoadCompleteEvent(HistoryRecord[] result)
         {
            Result = result;
         }
      }

      private class MintEvent : WaitableEventTask<TS4590MintParameters, TS4590MintResult>
      {
         public string AccountURI => Parameters.AccountURI;
         public VoucherAmount Amount => Parameters.Amount;
         public string BlockKey => Parameters.PreviousBlockKey;

         public override TS4590MintParameters Parameters { get; }

         /// <summary>
         /// Constructor.
         /// </summary>
         /// <param name="p">The mint parameters.</param>
         public MintEvent(TS4590MintParameters p)
         {
            Parameters = p;
         }
      }

      private class InquireEvent : WaitableEventTaskBase<TS4590CoinParameters, TS4590CoinInquiryResult>
      {
         public InquireEvent(TS4590CoinParameters parameters)
            : base(parameters)
         {
         }
      }

      private class MeltEvent : WaitableEventTaskBase<TS4590CoinParameters, TS4590CoinConsumeResult>
      {
         public string AccountURI => Parameters.AccountURI;
         public string Coin => Parameters.Coin;

         public MeltEvent(TS4590CoinParameters p)
            : base(p)
         {
         }
      }
      #endregion

      /// <summary>
      /// Rebuilds the in-memory state from the given history.
      /// </summary>
      /// <param name="records">The records read from the file.</param>
      /// <remarks>This method is called only the the 'Loading' state.</remarks>
      private void HistoryLoad(HistoryRecord[] records)
      {
         // Loaded records go straight into memory without HistoryWrite, since they already sit in
         // the file.
         _records.AddRange(records);

         foreach (HistoryRecord record in records)
         {
            HistoryApply(record);
         }
      }

      /// <summary>
      /// Applies the given history record to the in-memory state.
      /// </summary>
      /// <param name="record">The record to be applied.</param>
      private void HistoryApply(HistoryRecord record)
      {
         switch (record.Kind)
         {
            case HistoryKind.Mint:
               // Add throws on a repeated coin name, which sends the load to the error path.
               _activecoins.Add(record.Coin, record);
               break;

            case HistoryKind.Melt:
               // A melt replaces the coin's mint record, so the map always holds the coin's latest
               // record.
               _activecoins[record.Coin] = record;
               break;
         }
      }

      /// <summary>
      /// Applies the given history record to the in-memory state and writes it to the history file.
      /// </summary>
      /// <param name="record">The record to be applied.</param>
      /// <remarks>Note this method only writes the record in the 'Ready' state, after loading.</remarks>
      private void HistoryInsert(HistoryRecord record)
      {
         try
         {
            switch (State)
            {
               // dynamic insert
               case Ready _:
                  // Written to the file before the in-memory update, so a failed write leaves
                  // memory unchanged.
                  HistoryWrite(record);
                  break;

               case Loading _:
                  // deferred dynamic insert
                  break;

               default:
                  throw new InvalidOperationException($"E4596-14 cannot write history in state [{State}].");
            }

            // add the record to the in-memory history
            HistoryApply(record);

            _records.Add(record);
         }
         catch (Exception x)
         {
            // Any failure here puts the whole repository into the Failed state.
            QueueEvent(new ErrorEvent(x));
            throw;
         }
      }

      private void HistoryWrite(HistoryRecord record)
      {
         // IDs run 1, 2, 3… in file order; with 4 records stored the next one must be 5. This
         // check runs before _records.Add.
         Check(record.ID == _records.Count + 1, "E4593-12: record sequence mismatch.");

         using ( StreamWriter sw = new StreamWriter(HistoryFilePath, true) )
         {
            // Space-separated, so no field may contain a space or ParseRecord will not find
            // exactly six values.
            sw.WriteLine(new string[]{ record.ID.ToString(), record.Coin, record.Kind.ToString(), record.AccountURI, record.Unit, record.AmountText }.ToSeparatorList(delimiter:" "));
         }
      }

      private async Task<HistoryRecord[]> LoadWork()
      {
         List<HistoryRecord> history = new List<HistoryRecord>();

         // load history file if we have one
         if (File.Exists(HistoryFilePath))
         {
            using ( StreamReader sr = new StreamReader(HistoryFilePath) )
            {
               string line;

               while ((line = sr.ReadLine()) != null)
               {
                  history.Add(ParseRecord(line));
               }
            }

            Trace(true, $"M4602-19: scheme TEST loaded {history.Count} record(s).");
         }

         // since we can't await above, we await here.
         return await Task.FromResult(history.ToArray());
      }

      private HistoryRecord ParseRecord(string line)
      {
         string[] values = line.Split(' ');
         // Every line must have exactly six space-separated fields in the order HistoryWrite uses.
         Check(values.Length == 6);

         var record = new HistoryRecord();
         record.ID = int.Parse(values[0]);
         record.Coin = values[1];
         // An unknown kind text leaves Kind as Unspecified, which HistoryApply ignores.
         Enum.TryParse(values[2], out record.Kind);
         record.AccountURI = values[3];
         record.Unit = values[4];
         record.AmountText = values[5];

         return record;
      }

      private void LoadComplete(Task<HistoryRecord[]> task)
      {
         // A faulted load reports an AggregateException here and moves the repository to Failed.
         Exception block = task.Exception;

         if (block != null)
         {
            QueueEvent(new ErrorEvent(block));
         }
         else
         {
            QueueEvent(new LoadCompleteEvent(task.Result));
         }
      }

      private async Task CreateCoinWork(MintEvent e)
      {
         HistoryRecord record = new HistoryRecord();
         // The next ID follows the record count, matching the sequence HistoryWrite checks.
         record.ID = _records.Count + 1;
         record.Kind = HistoryKind.Mint;
         record.AccountURI = e.AccountURI;
         // Names are random and redrawn until they differ from every existing coin.
         do
         {
            record.Coin = CreateCoinName();
         }
         while (_activecoins.ContainsKey(record.Coin));
         record.Unit = e.Amount.Unit;
         record.AmountText = e.Amount.AmountText;

         HistoryInsert(record);

         TS4590MintResult result = new TS4590MintResult();
         result.Coin = record.Coin;
         result.Signature = CreateMinterSignature();
         e.Result = result;

         Log.Create(LogSeverity.success)
            .WithHeader($"M4597-25: TEST scheme MINT {record.Coin}:")
            .WithFormattedData(record)
            .WithFormattedData(result)
            .Submit();

         // await for fake
         await Task.FromResult(0);
      }

      /// <summary>
      /// Creates a random six-digit coin name.
      /// </summary>
      private static string CreateCoinName()
      {
         byte[] bytes = new byte[4];

         using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
         {
            rng.GetBytes(bytes);
         }

         // Always six digits: the remainder is 0–899999, so the result lies in 100000–999999.
         return (100000 + (int)(BitConverter.ToUInt32(bytes, 0) % 900000)).ToString();
      }

      private TS4590Signature CreateMinterSignature()
      {
         return new TS4590Signature
         {
            Kind = "Minter",
            Signer = "MinterXXX",
            Signature = "R4597-26:TODO:MinterSignature" // to satisfy some level of structure
         };
      }

      private async Task ConsumeCoinWork(MeltEvent e)
      {
         TS4590CoinConsumeResult result = new TS4590CoinConsumeResult();

         // verify that the request makes sense
         if (!_activecoins.TryGetValue(e.Coin, out var existing))
         {
            // A thrown exception faults the task, and the dispatcher completes the event with it.
            throw new FileNotFoundException($"E4596-15: TEST scheme COIN {e.Coin} not found.");
         }
         // A coin can be melted only once; after that its latest record is the melt.
         Check(existing.Kind == HistoryKind.Mint, $"E4596-17: TEST scheme COIN {e.Coin} was already consumed.");

         // make a new history record
         HistoryRecord record = new HistoryRecord();
         record.ID = _records.Count + 1;
         record.Kind = HistoryKind.Melt;
         record.AccountURI = e.AccountURI;
         // The amount and unit come from the minted record, not from the request.
         record.AmountText = existing.AmountText;
         record.Unit = existing.Unit;
         record.Previous = existing;
         record.Coin = e.Coin;

         HistoryInsert(record);

         // produce the result
         result.Unit = existing.Unit;
         result.AmountText = existing.AmountText;
         e.Result = result;

         // trace the event
         Log.Create(LogSeverity.success)
            .WithHeader($"M4597-25: TEST scheme MELT {record.Coin}:")
            .WithFormattedData(record)
            .Submit();

         // await for fake
         await Task.FromResult(0);
      }

      private async Task InquireWork(InquireEvent e)
      {
         TS4590CoinInquiryResult result = new TS4590CoinInquiryResult();
         e.Result = result;

         if (_activecoins.TryGetValue(e.Parameters.Coin, out var record))
         {
            // A coin found in memory is NotConsumed while its latest record is a mint, otherwise
            // Consumed.
            result.Disposition = record.Kind == HistoryKind.Mint ? TransferDisposition.NotConsumed : TransferDisposition.Consumed;
         }
         else
         {
            // Here record is null, and the log still receives it as data.
            result.Disposition = TransferDisposition.NotFound;
         }

         Log.Create(LogSeverity.information)
            .WithHeader($"M4597-25: TEST scheme INQUIRY {e.Parameters.Coin} = {result.Disposition}:")
            .WithFormattedData(record)
            .Submit();

         await Task.FromResult(0);
      }

      /// <summary>
      /// Defines the kind of a history record.
      /// </summary>
      private enum HistoryKind
      {
         Unspecified,
         Mint,
         Melt
      }

      /// <summary>
      /// Models a history record item.
      /// </summary>
      private class HistoryRecord
      {
         /// <summary>
         /// One-based position in the history file; HistoryWrite requires it to equal the count
         /// plus one.
         /// </summary>
         public int ID;
         public string Coin;
         public HistoryKind Kind;
         public string AccountURI;
         public string Unit;
         public string AmountText;
         /// <summary>
         /// Set only on melt records, pointing to the mint record; it is never written to the file.
         /// </summary>
         public HistoryRecord Previous;
      }

      private readonly WaitableEventQueue<WaitableEvent> _readywaiters;
      private readonly Dictionary<string, HistoryRecord> _activecoins;
      private readonly List<HistoryRecord> _records;
   }
}
