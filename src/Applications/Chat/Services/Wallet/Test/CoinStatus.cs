using System;
using System.Collections.Generic;

using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test.History;
using Common;

namespace Applications.Chat.Services.Wallet.Test
{
   /// <summary>
   /// A model class that captures the status of a coin during recovery.
   /// </summary>
   internal class CoinStatus
   {
      /// <summary>
      /// Gets the coin under examination.
      /// </summary>
      public string Coin { get; }

      /// <summary>
      /// Gets the disposition of the coin during the course of analysis.
      /// </summary>
      public TransferDisposition Disposition { get; private set; }

      /// <summary>
      /// Gets the time the record was created.
      /// </summary>
      public DateTime LastUpdated { get; }

      /// <summary>
      /// Gets the collection of transactions involving the coin.
      /// </summary>
      public IEnumerable<TransactionItem> Transactions => _itemlist;

      /// <summary>
      /// Gets the collection of channel records referencing the coin.
      /// </summary>
      public IEnumerable<WalletTransferReport> Forwards => _forwardslist ;

      /// <summary>
      /// Constructor.
      /// </summary>
      /// <param name="coin">To coin reference.</param>
      public CoinStatus(string coin)
      {
         // The map and the list hold the same items; the map rejects duplicate block keys while
         // the list keeps attach order for Transactions.
         Coin = coin;
         _itemmap = new Dictionary<string, TransactionItem>();
         _forwardslist = new List<WalletTransferReport>();
         _itemlist = new List<TransactionItem>();
      }

      /// <summary>
      /// Always false, so the Trace calls guarded by it write nothing.
      /// </summary>
      protected bool Verbose => false;

      /// <summary>
   /// Sets the state of the record, as presently required by the history item.
      /// </summary>
      /// <returns>TRUE if the disposition was updated.</returns>
      private bool SetState(TransferDisposition dnext)
      {
         // Unspecified means "no change requested", so callers can pass it through without
         // checking first.
         bool changed = false;
         if (dnext != TransferDisposition.Unspecified
         &&  dnext != Disposition)
         {
            Trace(Verbose, "M4601-08: coin " + Coin + " disposition [" + $"{Disposition}" + "] -> [" + $"{dnext}" + "].");

            Disposition = dnext;
            changed = true;
         }

         return changed;
      }

      /// <summary>
      /// Attaches the given item to the record.
      /// </summary>
      /// <param name="item">To item so attached.</param>
      /// <returns>TRUE if a new item was added to the set.</returns>
      public bool Attach(TransactionItem item)
      {
         // Stays Unspecified for a duplicate block key or an item that is neither a transfer nor a
         // receive, so SetState then reports no change.
         TransferDisposition dnext = TransferDisposition.Unspecified;

         // Only the first item with a given block key counts; a repeat neither joins the list nor
         // moves the disposition.
         if (!_itemmap.ContainsKey(item.BlockKey))
         {
            _itemmap.Add(item.BlockKey, item);
            _itemlist.Add(item);

            switch (item)
            {
               case TransferItem ti:
                  dnext = TransferDisposition.InFlight;
                  break;
               case ReceiveItem st:
                  dnext = TransferDisposition.Received;
                  break;
            }
         }

         return SetState(dnext);
      }

      /// <summary>
      /// Attaches the given inquiry result to the record.
      /// </summary>
      /// <param name="inquiryresult">To inquiry result so attached.</param>
      /// <returns>TRUE if a change was made.</returns>
      public bool Attach(TransferInquiryResult inquiryresult)
      {
         // Only an in-flight coin can move, and only to Consumed; every other pairing leaves the
         // disposition as it is.
         TransferDisposition dnext = TransferDisposition.Unspecified;

         switch (Disposition)
         {
            case TransferDisposition.InFlight:
               switch (inquiryresult.Disposition)
               {
                  case TransferDisposition.Consumed:
                     dnext = inquiryresult.Disposition;
                     break;
               }
               break;
         }

         return SetState(dnext);
      }

      /// <summary>
      /// Attach the given coin status to the record.
      /// </summary>
      /// <param name="cstat">The coin status.</param>
      public void Attach(WalletCoinStatus cstat)
      {
         // Like the inquiry overload, but an in-flight coin may also move to Received; the change
         // flag is discarded.
         TransferDisposition dnext = TransferDisposition.Unspecified;

         switch (Disposition)
         {
            case TransferDisposition.InFlight:
               switch (cstat.Disposition)
               {
                  case TransferDisposition.Consumed:
                  case TransferDisposition.Received:
                     dnext = cstat.Disposition;
                     break;
               }
               break;
         }

         SetState(dnext);
      }

      /// <summary>
      /// Attaches the given forward reference. 
      /// </summary>
      /// <param name="sentto">To sent to reference.</param>
      public void Attach( WalletTransferReport sentto)
      {
         // No duplicate check: attaching the same report twice lists it twice.
         _forwardslist.Add(sentto);
      }

      public override string ToString()
      {
         return GetType().Name + "(" + Coin + ")";
      }

      /// <summary>
      /// Writes a trace message in the debug log. Invoke as much as needed to describe application activity.
      /// </summary>
      /// <param name="condition">The condition that must be TRUE for the logging action to apply.</param>
      /// <param name="data">Optional data items to append to the trace.</param>
      /// <param name="message">The logging message.</param>
      private void Trace(bool condition, string message, params object[] data)
      {
         if (condition)
         {
            Log.CreateDebug()
               .WithHeader("[{0,-30}] {1}", this, message)
               .WithData(data)
               .Submit();
         }
      }

      private readonly Dictionary<string, TransactionItem> _itemmap;
      private readonly List<TransactionItem> _itemlist;
      private readonly List<WalletTransferReport> _forwardslist;
   }
}
