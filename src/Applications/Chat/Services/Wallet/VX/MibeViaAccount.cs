using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using DORLERIA.Security;
using Applications.Chat.Data;
using Applications.Chat.Data.Wallet;
using Applications.Chat.Data.Wallet.Abstract;
using Common;
using MIBEVIA;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Accounts;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Network;
using MIBEVIA.Messages;
using MIBEVIA.Network;
using MIBEVIA.Security;
using MIBEVIA.Serialization;
using MIBEVIA.Services;
using AccountOpenParameters = Applications.Chat.Data.Wallet.AccountOpenParameters;

namespace Applications.Chat.Services.Wallet.VX
{
    /// <summary>
    /// The VX account.
    /// </summary>
    internal class MibeViaAccount : Account
    {
        /// <summary>
        /// Created on first use, not in the constructor, because creating it reads the scheme
        /// service from the node and passes this account along.
        /// </summary>
        private readonly Lazy<VxAccount5066> _va;
        private readonly Lazy<ICredential> _credential;
        /// <summary>
        /// Keep track of received voucher coins.
        /// Add every consumed coin to the SDK and also to this dictionary to know if an unknown
        /// coin was transferred (InFlight) or already consumed (Consumed).
        /// </summary>
        private readonly Dictionary<string, WalletCoinStatus> _coinsconsumed;
        /// <summary>
        /// Raw block blobs gathered from "Block" history elements during LoadFile; VA reads them
        /// back when it opens.
        /// </summary>
        private readonly List<byte[]> _blocksloaded;

        private ICredential Credential => _credential.Value;

        public VxClientNode Node { get; }

        public VxAccount5066 VA => _va.Value;

        public MibeViaAccount(VxClientNode node, IAccountEntry entry, AccountOpenParameters parameters)
            : base(entry, parameters)
        {
            Node = node ?? throw new ArgumentNullException(nameof(node));
            _va = new Lazy<VxAccount5066>(ValidateVA);
            _credential = new Lazy<ICredential>(ValidateCredential);
            // Coin keys are hex strings, so matching ignores case; for example "0A1B" and "0a1b"
            // name the same coin.
            _coinsconsumed = new Dictionary<string, WalletCoinStatus>(StringComparer.InvariantCultureIgnoreCase);
            _blocksloaded = new List<byte[]>();
        }

        /// <summary>
        /// Overrides the shared property.
        /// </summary>
        protected override bool Verbose => ClassTrace.IsTraceEnabled(typeof(Diagnostics.MibeViaAccountVerboseTraceFlag));

        /// <summary>
        /// Overrides the shared property.
        /// </summary>
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(Diagnostics.MibeViaAccountEventsTraceFlag));

        /// <summary>
        /// Validate the VA (VxAccount).
        /// </summary>
        /// <returns>The validated value.</returns>
        private VxAccount5066 ValidateVA()
        {
            var result = new VxAccount5066(Node.GetSchemeService(), Entry, this);
            Trace(Verbose, $"M5069-04: using [{result}].");
            return result;
        }

        /// <summary>
        /// Validate the credential.
        /// </summary>
        /// <returns>The validated value.</returns>
        private ICredential ValidateCredential()
        {
            // The adapter throws when Parameters.Security is null; RegistrationCheck rejects that
            // case earlier.
            var result = (ICredential)new VxCredentialAdapter(Parameters.Security);
            Trace(Verbose, $"R5069-07: using [{result}].");
            return result;
        }

        /// <summary>
        /// Formats the vx coin cointoken.
        /// </summary>
        /// <param name="cointoken">The cointoken.</param>
        /// <returns>The string.</returns>
        private string BuildCoinBrowserURL(byte[] cointoken)
            => this.Scheme.SchemeURI + "?coin=" + UriConverter.Base64Encode(cointoken);

        /// <summary>
        /// Formats the vx transfer base 64 text.
        /// </summary>
        /// <param name="transfermessage">The transfermessage.</param>
        /// <returns>The string.</returns>
        private string BuildTransferBase64Text(TransferMessage transfermessage)
        {
            var derenc = VxDerSerializer.EncodeTransfer(transfermessage);
            var derbuf = derenc.GetOuterBytes();
            // The capacity is only a sizing hint; Base64 output is about 4/3 of the input plus
            // line breaks and the markers.
            var builder = new StringBuilder(derbuf.Length * 2);
            builder.Append("-- BEGIN TRANSFER --\n");
            // InsertLineBreaks wraps the text every 76 characters, so the armored text stays
            // within mail-friendly line lengths.
            var htmlenc = Convert.ToBase64String(derbuf, Base64FormattingOptions.InsertLineBreaks);
            builder.Append(htmlenc);
            // The end marker has no trailing dashes or newline, unlike the begin marker; any
            // parser that reads this text has to accept exactly this form.
            builder.Append("\n-- END TRANSFER");
            var result = builder.ToString();
            return result;
        }

        /// <summary>
        /// Formats the vx va transfer result.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="transfermessage">The transfermessage.</param>
        /// <returns>The transfer result.</returns>
        private TransferResult Vx2VaTransferResult(TransferParameters parameters, TransferMessage transfermessage) {
            var result = new TransferResult
            {
                BlockKey = transfermessage.BlockIdentifier?.ToHex(),
                Coin = transfermessage.Coin.ToHex(),
                TransferText = BuildTransferBase64Text(transfermessage),
                BrowserURL = BuildCoinBrowserURL(transfermessage.Coin),
            };
            return result;
        }

        /// <summary>
        /// Formats the vx va transfer result.
        /// </summary>
        /// <param name="binfo">The binfo.</param>
        /// <param name="xinfo">The xinfo.</param>
        /// <returns>The transfer result.</returns>
        private TransferResult Vx2VaTransferResult(IBlockInfo binfo, AccountTransactionInfo xinfo)
        {
            TransferResult result;
            // Only the first TransferCoin attribute is used; a block without one gives a null
            // transfer result and a warning.
            var cointrans = binfo.GetAttributes<TransferCoin>().FirstOrDefault();
            if (cointrans != null && cointrans.Coin != null)
            {
                var transfermessage = new TransferMessage
                {
                    Coin = cointrans.Coin,
                    BlockIdentifier = binfo.ID,
                    Vouchers = xinfo.Vouchers.ToList(),
                };
                result = new TransferResult
                {
                    BlockKey = transfermessage.BlockIdentifier?.ToHex(),
                    Coin = cointrans.Coin.ToHex(),
                    TransferText = BuildTransferBase64Text(transfermessage),
                    BrowserURL = TransferDecoder.EncodeBrowserURI(this.Scheme.SchemeURI, "coin", cointrans.Coin),
                };
            }
            else
            {
                Warning(true, "W5070-22: transfer coin attribute unavailable.");
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Formats the vx va history record.
        /// </summary>
        /// <param name="binfo">The binfo.</param>
        /// <returns>The history record.</returns>
        private AccountHistoryRecord VxBlock2History(IBlockInfo binfo)
        {
            var xinfo = BlockConverter.GetTransactionInfo(binfo);
            var result = new AccountHistoryRecord();
            result.AccountURI = this.Parameters.AccountURI;
            result.BlockKey = binfo.ID.ToHex();
            result.Sequence = binfo.Block.Sequence;
            result.RecordType = xinfo.RecordType;
            var references = xinfo.Vouchers;
            // A null or empty voucher list leaves TransactionAmount at its default rather than
            // failing.
            if (references != null && 0 < references.Count)
            {
                result.TransactionAmount = ChatVxConverter.Vx2VaAmount(references.First());
                if (1 < references.Count)
                {
                    Warning(true, $"W5096-04: found multiple amounts, using only first one.");
                }
            }
            // The assignment inside the condition is intended: the flag is stored on the record
            // and also tested.
            if (result.IsReceive = xinfo.WasReceived)
            {
                result.CoinDisposition = TransferDisposition.Received;
            }
            // A block can be both received and transferred; in that case the transfer disposition
            // set below replaces Received.
            if (result.IsTransfer = xinfo.WasTransferred)
            {
                result.Transfer = Vx2VaTransferResult(binfo, xinfo);
                var coin = result.Transfer?.Coin;
                if (coin != null)
                {
                    lock (_coinsconsumed)
                    {
                        // A coin counts as Consumed only after it was recorded through
                        // SetCoinConsumed or loaded from the wallet; otherwise it is assumed to be
                        // still in flight.
                        result.CoinDisposition = _coinsconsumed.ContainsKey(coin)
                            ? TransferDisposition.Consumed
                            : TransferDisposition.InFlight;
                    }
                }
                else
                {
                    result.CoinDisposition = TransferDisposition.InFlight;
                }
            }
            // The time comes from the first account signature; with none, it is DateTime's default
            // value.
            result.TransactionTime = binfo.Block.Signatures
                .Where(s => s.Kind == SignatureKind.Account)
                .Select(s => s.Timestamp)
                .FirstOrDefault();
            // When several references share a type, the last one wins.
            foreach (var eref in binfo.Records.OfType<FinancialRecord>()
                .Select(fr => fr.References)
                .OfType<IEnumerable<ReferenceElement>>()
                .SelectMany(r => r))
            {
                switch (eref.TypeID)
                {
                    case "urn:mibevia.net:reftext":
                        result.ReferenceText = eref.TextContent;
                        break;
                    case "urn:mibevia.net:refuri":
                        result.ReferenceURI = eref.TextContent;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Overrides the base class function to tspecify account attributes.
        /// </summary>
        /// <returns>the resulting work.</returns>
        protected override Task<bool> RegistrationCheck()
        {
            // Both checks throw instead of returning false, so a missing parameter stops
            // registration with a message.
            if (this.Parameters.Security == null)
            {
                throw new ArgumentException($"E5069-08: account security parameter required.");
            }
            if (this.Parameters.AccountLabel == null)
            {
                throw new ArgumentException($"E5069-10: account label parameter required.");
            }
            Trace(Verbose, LogSeverity.network, $"R5068-21: @{nameof(RegistrationCheck)}");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Overrides the class function to create or update the account UDF on the server.
        /// </summary>
        /// <returns>the resulting work.</returns>
        protected override Task RegistrationWrite()
        {
            Trace(Verbose, LogSeverity.network, $"R5069-03: @{nameof(RegistrationWrite)}");
            return base.RegistrationWrite();
        }

        /// <summary>
        /// Overrides the base class function to load the account UDF from the server.
        /// </summary>
        /// <returns>the resulting work.</returns>
        protected override async Task LoadFile()
        {
            await base.LoadFile();
            // Credential and label have to be set before Open, because opening loads the blocks
            // and may need both.
            VA.Credential = this.Credential;
            VA.Label = Parameters.AccountLabel;
            await VA.Open();
            // The balance is read only after VA has opened, so it reflects the loaded blocks.
            UpdateBalanceFromVa();
        }

        /// <summary>
        /// Overrides the base class function to read an UDF format account history element.
        /// </summary>
        /// <param name="root">the root.</param>
        /// <returns>the resulting work.</returns>
        protected override Task LoadHistoryElement(XmlElement root)
        {
            switch (root.Name)
            {
                case "Block":
                    {
                        // Every "Block" element is kept in document order for VA to load; any
                        // other element name makes the whole load fail.
                        _blocksloaded.Add(Convert.FromBase64String(root.InnerText));
                        break;
                    }
                default:
                    {
                        throw new NotSupportedException($"E5069-16: account element {root.Name.Quote()} was not supported.");
                    }
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Overrides the base class function to read an UDF format account state element.
        /// </summary>
        /// <param name="root">the root.</param>
        /// <returns>the resulting work.</returns>
        protected override Task LoadWalletElement(WalletElement element, XmlElement root)
        {
            string coin;
            Task result;
            // Only coin-status elements that have a coin key are taken here; everything else goes
            // to the base class.
            if (element is WalletCoinStatus coinstat && (coin = coinstat.Coin) != null)
            {
                lock (_coinsconsumed)
                {
                    // A later element for the same coin replaces the earlier one.
                    _coinsconsumed[coin] = coinstat;
                }
                result = Task.FromResult(0);
            }
            else
            {
                result = base.LoadWalletElement(element, root);
            }
            return result;
        }

        /// <summary>
        /// Overrides the base class function to read history records.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns>The account history collection.</returns>
        protected override AccountHistoryCollection ReadHistoryWork(WalletHistoryParameters parameters)
        {
            // Passing null means no filter, so every block is returned in VA order, and the order
            // is reversed when descending.
            var binfos = VA.GetBlocks(null);
            if (parameters.Descending)
            {
                binfos = binfos.Reverse();
            }
            var result = new AccountHistoryCollection
            {
                Records = binfos.Select(VxBlock2History).ToList(),
            };
            return result;
        }

        /// <summary>
        /// Overrides the base class function to read history records.
        /// </summary>
        /// <param name="sblockkey">The block key.</param>
        /// <returns>The account history collection.</returns>
        protected override AccountHistoryRecord ReadBlockWork(string sblockkey)
        {
            // The key is hex text; it is compared byte by byte against each block ID.
            var key = HexEncoding.GetBytes(sblockkey);
            AccountHistoryRecord result;
            var binfo = VA.GetBlocks(j => ByteArrayComparer.CompareS(key, j.ID) == 0).FirstOrDefault();
            if (binfo != null)
            {
                result = VxBlock2History(binfo);
            }
            else
            {
                // An unknown key throws instead of returning null, so callers never receive an
                // empty record.
                throw new ApplicationException($"E5070-18: block {sblockkey.Quote()} was not found.");
            }
            return result;
        }

        /// <summary>
        /// Query a transfer coin for its state.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns>The result.</returns>
        protected override async Task<TransferInquiryResult> ReadCoinWork(TransferInquiryRequest parameters)
        {
            var coin = HexEncoding.GetBytes(parameters.Coin);
            var result = new TransferInquiryResult();
            var coininfo = await VA.InquireCoin(coin);
            if (coininfo.WasConsumed)
            {
                // A consumed coin is written to history on every inquiry, which can add duplicate
                // status entries.
                result.Disposition = await this.SetCoinConsumed(parameters.Coin);
            }
            else
            {
                result.Disposition = TransferDisposition.InFlight;
            }
            return result;
        }

        /// <summary>
        /// Add the specified coin to the received or consumed coins collection.
        /// </summary>
        /// <param name="coin">The coin.</param>
        /// <returns>Resulting work.</returns>
        private async Task<TransferDisposition> SetCoinConsumed(string coin, bool documentopen = false)
        {
            var result = TransferDisposition.Consumed;
            var coinstat = new WalletCoinStatus
            {
                Coin = coin,
                Disposition = Applications.Chat.Data.Wallet.TransferDisposition.Consumed,
                Timestamp = DateTime.UtcNow,
            };
            if (documentopen)
            {
                // within a transaction the document is open already: a second open would not resume
                // from the capture the blocks written since have outgrown (E5127-14)
                var root = WalletXmlSerializer.Serialize(coinstat);
                await Document.WriteAsync(root);
                await LoadWalletElement(coinstat, root);
            }
            else
            {
                await this.WriteHistoryWork(coinstat);
            }
            return result;
        }

        /// <summary>
        /// Receive one or more VX voucher coins and add their value to the balance of this account.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns>The result.</returns>
        protected override async Task<ReceiveResult> ReceiveWork(ReceiveParameters parameters)
        {
            var result = new ReceiveResult();
            var tm = TransferDecoder.TryDecodeTransferMessage(parameters.TransferMessage);
            tm = await VA.Receive(tm, false);
            // The coin is marked consumed right after a successful receive, so history later shows
            // it as Consumed and not InFlight.
            await this.SetCoinConsumed(tm.Coin.ToHex(), true);
            result.Amount = tm.Vouchers
                .Select(ChatVxConverter.Vx2VaAmount).First();
            result.Info = this.Info;
            return result;
        }

        /// <summary>
        /// Transfer a VX voucher coin, which can be exchanged (received) by any other person.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns>The result.</returns>
        protected override async Task<TransferResult> TransferWork(TransferParameters parameters)
        {
            List<ReferenceElement> erefs = null;
            var vamount = parameters.Amount;
            if (vamount == null)
            {
                throw new ArgumentException($"E5069-18: voucher amount parameter required.");
            }
            var amount = AmountConverter.ParseWithUnit(vamount.Unit, vamount.AmountText);
            // Blank references are skipped, so erefs stays null when none is given.
            AddReferenceElement(ref erefs, "urn:mibevia.net:reftext", parameters.ReferenceText);
            AddReferenceElement(ref erefs, "urn:mibevia.net:refuri", parameters.ReferenceURI);
            AddReferenceElement(ref erefs, "urn:mibevia.net:sender", parameters.SenderQN);
            var transfermessage = await VA.Transfer(erefs, new List<Amount> { amount });
            var result = Vx2VaTransferResult(parameters, transfermessage);
            return result;
        }

        /// <summary>
        /// Add a sequence of VX block blobs for later document store storage.
        /// </summary>
        /// <param name="blocks">The blocks.</param>
        internal void WriteVxBlocks(IEnumerable<byte[]> blocks)
        {
            foreach (var block in blocks)
            {
                var doc = new XmlDocument();
                var root = doc.CreateElement("Block", this.Scheme.SchemeURI);
                root.InnerText = Convert.ToBase64String(block, Base64FormattingOptions.InsertLineBreaks);
                // Each block becomes its own document element, written synchronously so that the
                // balance update below sees all of them.
                Document.WriteAsync(root).Wait();
            }
            UpdateBalanceFromVa();
        }

        /// <summary>
        /// Gets vx block blobs for internal SDK usage.
        /// </summary>
        /// <returns>The block blob enumeration.</returns>
        internal IEnumerable<byte[]> ReadVxBlocks()
        {
            return _blocksloaded;
        }

        /// <summary>
        /// Update the amount in balance of the Wallet from VA.Balance property.
        /// </summary>
        private void UpdateBalanceFromVa()
        {
            // With an empty balance list, a default Amount is used, so the balance becomes zero
            // instead of failing.
            var amount = VA.Balance.FirstOrDefault() ?? new Amount();
            UpdateBalance(1, ChatVxConverter.Vx2VaAmount(amount), false);
        }

        private void AddReferenceElement(ref List<ReferenceElement> erefs, string typeid, string argument)
        {
            if (!String.IsNullOrWhiteSpace(argument))
            {
                // Trimmed before storing; null or whitespace-only values are never added.
                argument = argument.Trim();
                erefs = (erefs ?? new List<ReferenceElement>());
                erefs.Add(new ReferenceElement { TypeID = typeid, TextContent = argument });
            }
        }
    }
}
