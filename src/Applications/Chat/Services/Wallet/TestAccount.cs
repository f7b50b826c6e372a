/*
 * Keeps a test-scheme wallet account as a hash-chained list of history items (a manifest, then
 * transfers and receives) held in memory and written as XML elements to the account document.
 * Loading parses each stored element back into an item and replays it through AddHistory, which
 * links it to the previous block key, checks or assigns its SHA-256-based block key, adjusts the
 * balance and records the coin. New transfers mint a coin at the minter and receives consume one,
 * and Save writes each to the document before AddHistory appends it. A per-coin status map, filled
 * from history and wallet elements, answers coin and block inquiries.
 */
namespace Applications.Chat.Services.Wallet
{
   using Applications.Chat.Data;
   using Applications.Chat.Data.Wallet;
   using Applications.Chat.Data.Wallet.Abstract;
   using Applications.Chat.Services.Wallet.Converters;
   using Applications.Chat.Services.Wallet.Test;
   using Applications.Chat.Services.Wallet.Test.Data;
   using Applications.Chat.Services.Wallet.Test.History;
   using Common;
   using Common.Xml;
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Security.Cryptography;
   using System.Text;
   using System.Threading.Tasks;
   using System.Xml;


   internal class TestAccount : Account
   {

      /// <summary>
      /// History items in chain order; AddHistory sets each item's Index to its position in this
      /// list.
      /// </summary>
      readonly List<HistoryItem> _history;

      /// <summary>
      /// Status per coin identifier, created lazily by GetCoinStatus when createif is true; a
      /// missing entry means no local knowledge of the coin.
      /// </summary>
      readonly Dictionary<string, CoinStatus> _coins;

      TestScheme Scheme { get => (TestScheme)base.Scheme; }

      ITS4590Minter Minter { get => Scheme; }

      /// <summary>
      /// Block key of the newest item; CreateTransactionItem chains new items from it.
      /// </summary>
      public string LastBlockKey { get => _history.Last()?.BlockKey; }


      public TestAccount(IAccountEntry entry, AccountOpenParameters parameters) : base(entry, parameters)
      { 
         _history = new List<HistoryItem>();
         _coins = new Dictionary<string, CoinStatus>();
      }

      protected override async Task<bool> RegistrationCheck()
      {
         return await Scheme.RegistrationCheck(this);
      }

      protected override async Task RegistrationWrite()
      {
         // A random 32-byte nonce enters the manifest's block key in ComputeBlockKey, so two
         // accounts with the same scheme and unit still get different first keys.
         byte[] nonce = new byte[32];
         RandomNumberGenerator.Create().GetBytes(nonce);
         var manifest = new ManifestItem();
         manifest.TransactionTime = UniqueTimeSource.GetUniqueTime();
         manifest.SchemeURI = Entry.Scheme.SchemeURI;
         manifest.Nonce = nonce.ToBase32();
         manifest.Unit = Entry.Unit;
         var element = CreateElement(manifest);
         // Registration at the minter comes first, so if it throws, no manifest element is
         // written.
         await Minter.RegisterAccount(this);
         // The manifest is written without calling AddHistory, unlike Save.
         await Document.WriteAsync(element);
      }

      protected override Task LoadHistoryElement(XmlElement root)
      {
         // The element's local name selects the item kind; names that are not an ItemKind member
         // are rejected.
         if (false == Enum.TryParse(root.LocalName, out ItemKind kind))
         {
            throw new ArgumentException("E4598-06: account element " + root.LocalName.Quote() + " was not supported.");
         }

         switch (kind)
         {
            case ItemKind.Manifest:
               LoadManifest(root);
               break;
            case ItemKind.Transfer:
               LoadTransfer(root);
               break;
            case ItemKind.Receive:
               LoadReceive(root);
               break;
            default:
               throw new ArgumentException("E4593-04: account element " + root.LocalName.Quote() + " was not supported.");
         }
         return Task.FromResult(0);
      }

      protected override async Task LoadWalletElement(WalletElement element, XmlElement root)
      {
         // Coin status and transfer report elements are attached to the coin's status entry, which
         // is created if absent; other wallet elements go to the base class.
         switch (element)
         {
            case WalletCoinStatus status:
               GetCoinStatus(status.Coin, true).Attach(status);
               break;
            case WalletTransferReport sentto:
               GetCoinStatus(sentto.Coin, true).Attach(sentto);
               break;
            default:
               await base.LoadWalletElement(element, root);
               break;
         }
      }

      /// <summary>
      /// Builds one page of history records: optional sort by transaction time, then paging, while
      /// TotalCount is always the full history size.
      /// </summary>
      protected override AccountHistoryCollection ReadHistoryWork(WalletHistoryParameters p)
      {
         Check(IsProcessing);
         AccountHistoryCollection collection;
         IEnumerable<HistoryItem> items = _history;
         switch (p.SortingKey)
         {
            // With no sorting key, items keep chain order.
            case null:
               break;
            case "TransactionTime":
               items = p.Descending ? items.OrderByDescending(e => e.TransactionTime): items.OrderBy(e => e.TransactionTime);
               break;
            default:
               throw new ArgumentException("E4605-01: sorting key " + p.SortingKey.Quote() + " was not supported.");
         }
         // Paging applies when either value is positive; e.g. Offset 10 and Fetch 5 over unsorted
         // history return the items with Sequence 11 to 15.
         if (0 < p.Offset || 0 < p.Fetch)
         {
            items = items.Skip(p.Offset).Take(p.Fetch);
         }
         collection = new AccountHistoryCollection();
         collection.Records = items.Select(ConvertHistoryItem).ToList();
         collection.TotalCount = _history.Count;
         return collection;
      }

      /// <summary>
      /// Finds the first item with the given block key and converts it; transactions also get their
      /// coin disposition, and transfers get their transfer text rebuilt from the stored item.
      /// </summary>
      protected override AccountHistoryRecord ReadBlockWork(string blockkey)
      {
         Check(IsProcessing);
         AccountHistoryRecord block;
         var item = _history.Where(e => e.BlockKey == blockkey).FirstOrDefault();
         if (item != null)
         {
            block = ConvertHistoryItem(item);
            if (item is TransactionItem transaction )
            {
               if (GetCoinStatus(transaction.Coin, false) is var attachment && attachment != null)
               {
                  block.CoinDisposition = attachment.Disposition;
               }
               Trace(true, "M4602-16: block " + item.BlockKey + " coin " + transaction.Coin + " ==> disposition " + block.CoinDisposition.ToString());
            }
            if (item is TransferItem transfer)
            {
               var td = BuildTransferMessage(transfer);
               var tresult = new TransferResult{ TransferText = TS4590Converter.EncodeTransferMessage(td),
                  BlockKey = item.BlockKey, Coin = td.Coin};
               block.Transfer = tresult;
            }
         }
         else
         {
            // An unknown block key is reported as FileNotFoundException.
            throw new System.IO.FileNotFoundException("E4599-10: account block not found.");
         }
         return block;
      }

      /// <summary>
      /// Works out a coin's disposition from its local status and asks the minter only while the
      /// coin is InFlight; dispositions other than Unspecified, Reverted, NotFound and InFlight are
      /// reported as NotFound.
      /// </summary>
      protected override async Task<TransferInquiryResult> ReadCoinWork(TransferInquiryRequest parameters)
      {
         TransferDisposition disposition = TransferDisposition.Unspecified;
         string coin = parameters.Coin;
         CoinStatus cstat;

         // The loop body runs once.
         do
         {
            cstat = GetCoinStatus(coin, false);
            // A coin with no status entry counts as Unspecified.
            disposition = cstat?.Disposition ?? TransferDisposition.Unspecified;
            switch (disposition)
            {
               case TransferDisposition.Unspecified:
               case TransferDisposition.Reverted:
               case TransferDisposition.NotFound:
                  break;
               case TransferDisposition.InFlight:
                  var ival = await Minter.InquireCoin(this, coin);
                  Trace(true, "M4601-07: coin " + coin + " online inquiry at minter:", ObjectDebugFormatter.ToDebugString(ival));
                  disposition = ival.Disposition;
                  break;
               default:
                  disposition = TransferDisposition.NotFound;
                  break;
            }

         } while (false);
         var iset = new TransferInquiryResult();
         iset.Timestamp = UniqueTimeSource.GetUniqueTime();
         // Forward reports come from the local status; an unknown coin gets an empty list.
         iset.Reports = cstat?.Forwards.ToList() ?? new List<WalletTransferReport>();
         iset.Disposition = disposition;
         iset.Coin = coin;
         // The result goes back into the coin's status, which CoinStatusCapture may persist; coins
         // with no status entry are not created here.
         CoinStatusWrite(iset);
         return iset;
      }

      /// <summary>
      /// Decodes the incoming transfer message, consumes its coin at the minter and records a
      /// receive item whose unit and amount come from the minter's answer, not from the message.
      /// </summary>
      protected override async Task<ReceiveResult> ReceiveWork(ReceiveParameters parameters)
      {
         var data = TS4590Converter.DecodeTransferMessage(parameters.TransferMessage);
         var item = CreateTransactionItem<ReceiveItem>();
         item.Coin = data.Coin;
         // The coin is consumed before the item is saved, so if the minter throws, nothing is
         // recorded.
         var cresult = await Minter.ConsumeCoin(this, item.Coin);
         item.Amount = new VoucherAmount();
         item.Amount.Unit = cresult.Unit;
         item.Amount.AmountText = cresult.AmountText;
         item.ReferenceText = data.ReferenceText;
         await Save(item);
         var result = new ReceiveResult();
         result.Amount = item.Amount;
         result.Info = this.Info;
         return result;
      }

      /// <summary>
      /// Mints a coin for the requested amount, stores the minter's signature on the transfer item,
      /// saves it and returns the encoded transfer text.
      /// </summary>
      protected override async Task<TransferResult> TransferWork(TransferParameters parameters)
      {
         var item = CreateTransactionItem<TransferItem>();
         item.Amount = parameters.Amount;
         item.ReferenceText = parameters.ReferenceText;
         var mint = await Minter.Mint(this, item.Amount);
         item.AddSignature(mint.Signature);
         item.Coin = mint.Coin;
         var tdata = BuildTransferMessage(item);
         await Save(item);
         var result = new TransferResult();
         result.TransferText = TS4590Converter.EncodeTransferMessage(tdata);
         // The block key is assigned by AddHistory during Save.
         result.BlockKey = item.BlockKey;
         result.Coin = item.Coin;
         return result;
      }

      /// <summary>
      /// New items get a unique timestamp and chain to the current last block; AddHistory rejects
      /// the item if another item was appended in between.
      /// </summary>
      T CreateTransactionItem<T>() where T: TransactionItem, new()
      {
         var item = new T();
         item.TransactionTime = UniqueTimeSource.GetUniqueTime();
         item.PreviousBlockKey = LastBlockKey;
         return item;
      }

      /// <summary>
      /// Maps an item to a record; Sequence is one-based, so Index 0 becomes Sequence 1.
      /// </summary>
      AccountHistoryRecord ConvertHistoryItem(HistoryItem item)
      {
         var record = new AccountHistoryRecord();
         record.TransactionTime = item.TransactionTime;
         record.IsReceive = item.Kind == ItemKind.Receive;
         record.IsTransfer = item.Kind == ItemKind.Transfer;
         record.RecordType = item.Kind.ToString();
         record.Sequence = 1 + item.Index;
         record.BlockKey = item.BlockKey;
         switch (item)
         {
            case ManifestItem manifest:
               break;
            case TransactionItem transaction:
               // Transfers are shown negative and receives positive, e.g. a transfer of 5 appears
               // as -5.
               var direction = item.Kind == ItemKind.Transfer ? -1 : 1;
               record.TransactionAmount = VoucherAmountOperations.Multiply(transaction.Amount, direction);
               record.ReferenceText = transaction.ReferenceText;
               record.Coin = transaction.Coin;
               if (GetCoinStatus(record.Coin, false) is var attachment && attachment != null) 
               {
                  record.CoinDisposition = attachment.Disposition;
               }
               else
               {
                  // A transaction whose coin has no status entry keeps the default disposition and
                  // logs a warning.
                  Warning(true, "W4602-18: coin " + record.Coin + " status unavailable.");
               }
               break;
         }
         return record;
      }

      /// <summary>
      /// Transfer data uses the account's current scheme URI with the item's reference, amount,
      /// unit and coin.
      /// </summary>
      TS4590TransferData BuildTransferMessage(TransactionItem item)
      {
         var tdata = new TS4590TransferData();
         tdata.Scheme = Scheme.SchemeURI;
         tdata.ReferenceText = item.ReferenceText;
         tdata.AmountText = item.Amount.AmountText;
         tdata.Unit = item.Amount.Unit;
         tdata.Coin = item.Coin;
         return tdata;
      }

      void LoadCommon(XmlElement root, HistoryItem item)
      {
         item.TransactionTime = root.ReadAttributeDateTime("TransactionTime");
      }

      void LoadManifest(XmlElement root)
      {
         // A manifest is accepted only as the first history item.
         Check(true && 0 == _history.Count, "E4593-05: unexpected account-manifest.");
         var manifest = new ManifestItem();
         LoadCommon(root, manifest);
         manifest.Nonce = root.GetAttribute("Nonce");
         manifest.SchemeURI = root.GetAttribute("SchemeURI");
         manifest.Unit = root.GetAttribute("Unit");
         // The stored unit must equal the account entry's unit, and the timestamp must be UTC.
         Check(manifest.Unit == Entry.Unit, "E4598-05: account unit mismatch.");
         Check(DateTimeKind.Utc == manifest.TransactionTime.Kind);
         AddHistory(manifest);
      }

      /// <summary>
      /// Reads the attributes shared by transfers and receives; the unit is not read from the
      /// element but taken from the account's VoucherUnit.
      /// </summary>
      TransactionItem LoadTransaction(XmlElement root, TransactionItem item)
      {
         LoadCommon(root, item);
         item.Amount = new VoucherAmount();
         item.Amount.AmountText = root.GetAttribute("Amount");
         item.ReferenceText = root.GetAttribute("ReferenceText");
         item.PreviousBlockKey = root.GetAttribute("PreviousBlockKey");
         item.Coin = root.GetAttribute("Coin");
         item.Amount.Unit = VoucherUnit;
         return item;
      }

      void LoadTransfer(XmlElement root)
      {
         var item = LoadTransaction(root, new TransferItem());
         AddHistory(item);
      }

      void LoadReceive(XmlElement root)
      {
         var item = LoadTransaction(root, new ReceiveItem());
         AddHistory(item);
      }

      /// <summary>
      /// Serializes an item as an element named after its kind in the scheme's namespace, with one
      /// Signature child per signature; each call creates its own XmlDocument to own the element.
      /// </summary>
      XmlElement CreateElement(HistoryItem item)
      {
         XmlElement element;
         var doc = new XmlDocument();
         element = doc.CreateElement(item.Kind.ToString(), Scheme.SchemeURI);
         element.WriteAttributeDateTime("TransactionTime", item.TransactionTime);
         switch (item)
         {
            case ManifestItem manifest:
               element.SetAttribute("Nonce", manifest.Nonce);
               element.SetAttribute("Unit", manifest.Unit);
               break;
            case TransactionItem transaction:
               element.SetAttribute("Amount", transaction.Amount.AmountText);
               element.SetAttribute("Coin", transaction.Coin);
               // ReferenceText and PreviousBlockKey are written only when non-null.
               if (transaction.ReferenceText != null)
               {
                  element.SetAttribute("ReferenceText", transaction.ReferenceText);
               }
               break;
            default:
               throw new NotSupportedException();
         }
         if (item.PreviousBlockKey != null)
         {
            element.SetAttribute("PreviousBlockKey", item.PreviousBlockKey);
         }
         // A null signature list is treated as empty.
         foreach (var s in item.Signatures ?? new List<TS4590Signature>())
         {
            var signaturenode = doc.CreateElement("Signature", Scheme.SchemeURI);
            signaturenode.SetAttribute("Kind", s.Kind);
            signaturenode.SetAttribute("Signer", s.Signer);
            signaturenode.InnerText = s.Signature;
            element.AppendChild(signaturenode);
         }
         doc.AppendChild(element);
         return element;
      }

      /// <summary>
      /// The element is written before the item is appended, so a failed write leaves history,
      /// balance and coin status unchanged.
      /// </summary>
      async Task Save(HistoryItem item)
      {
         var element = CreateElement(item);
         await Document.WriteAsync(element);
         AddHistory(item);
      }

      /// <summary>
      /// Appends an item for both loading and new writes: a null PreviousBlockKey is filled from
      /// the last item, and one already set must equal it; the block key is then computed and
      /// either assigned or checked against a preset one. Transfers lower and receives raise the
      /// balance, and the coin status is updated.
      /// </summary>
      void AddHistory(HistoryItem item)
      {
         var last = _history.LastOrDefault();
         var previousblockkey = last?.BlockKey;
         if (item.PreviousBlockKey == null)
         {
            item.PreviousBlockKey = previousblockkey;
         }
         else if (item.PreviousBlockKey != previousblockkey)
         {
            throw new ApplicationException("E4596-22: TEST scheme BLOCK mismatch  (" + item.PreviousBlockKey + ", " + previousblockkey + ").");
         }
         // The key hashes PreviousBlockKey, so it must be settled before this call.
         var key = ComputeBlockKey(item);
         if (item.BlockKey == null)
         {
            item.BlockKey = key;
         }
         else if (key != item.BlockKey)
         {
            throw new ApplicationException("E4596-23: TEST scheme BLOCK mismatch.");
         }
         // Links the item to its predecessor, or null for the first item.
         item.PreviousItem = last;
         switch (item)
         {
            case TransferItem transfer:
               UpdateBalance(-1, transfer.Amount, false);
               CoinStatusWrite(transfer);
               break;
            case ReceiveItem receive:
               UpdateBalance(1, receive.Amount, false);
               CoinStatusWrite(receive);
               break;
         }
         // Index is taken before Add, so it equals the item's list position.
         item.Index = _history.Count;
         _history.Add(item);
         Trace(Verbose, "M4593-06: account history " + "[" + item + "(" + item.BlockKey + ", " + item.PreviousBlockKey + ")] inserted.");
      }

      /// <summary>
      /// Returns null for an unknown coin unless createif is true, in which case a new entry is
      /// added and returned.
      /// </summary>
      CoinStatus GetCoinStatus(string coin, bool createif = false)
      {
         if (false == _coins.TryGetValue(coin, out CoinStatus cstat) && createif)
         {
            cstat = new CoinStatus(coin);
            _coins.Add(coin, cstat);
         }
         return cstat;
      }

      void CoinStatusWrite(TransferInquiryResult inquiryresult)
      {
         var coin = inquiryresult.Coin;
         if (GetCoinStatus(coin, false) is var status && status != null)
         {
            // The status is persisted only when Attach returns true.
            if (status.Attach(inquiryresult))
            {
               CoinStatusCapture(status);
            }
         }
      }

      void CoinStatusWrite(TransactionItem item)
      {
         var status = GetCoinStatus(item.Coin, true);
         status.Attach(item);
      }

      void CoinStatusCapture(CoinStatus cstat)
      {
         var document = new WalletCoinStatus();
         document.Coin = cstat.Coin;
         document.Disposition = cstat.Disposition;
         document.Timestamp = cstat.LastUpdated;
         // The inquiry runs without the account document: WriteHistoryWork opens it around the write.
         WriteHistoryWork(document).Wait();
      }

      /// <summary>
      /// Parses a coin status element and attaches it to the coin's entry, creating the entry if
      /// needed.
      /// </summary>
      void CoinStatusLoad(XmlElement root)
      {
         var document = WalletXmlSerializer.ReadCoinStatus(root);
         GetCoinStatus(document.Coin, true).Attach(document);
      }

      /// <summary>
      /// The block key hashes text that joins the previous key with the nonce for a manifest, or
      /// with T or R, unit, amount and coin for a transaction; e.g. a transfer after block K hashes
      /// "P4596-21:K:T:unit:amount:coin". Changing this format changes every key, so
      /// PreviousBlockKey attributes stored in existing documents would stop matching on load.
      /// </summary>
      string ComputeBlockKey(HistoryItem item)
      {
         string key;
         StringBuilder builder = new StringBuilder();
         builder.Append("P4596-21:" + item.PreviousBlockKey);
         switch (item)
         {
            case ManifestItem manifest:
               builder.Append(":" + manifest.Nonce);
               break;
            case TransactionItem transaction:
               builder.Append(":" + (item is TransferItem ? "T" : "R"));
               builder.Append(":" + transaction.Amount.Unit + ":" + transaction.Amount.AmountText);
               builder.Append(":" + transaction.Coin);
               break;
         }
         key = builder.ToString().ToSHA256().To20String();
         return key;
      }

   }

}
