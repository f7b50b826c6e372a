/*
 * Wallet scheme for MIBEVIA voucher coins. It names the scheme's voucher unit, builds account
 * URIs, opens MibeViaAccount instances over a shared client node, and decodes incoming transfers
 * before they are received. The client node comes from one lazily created task in _client, which
 * the Client getter hands to TryOpenAccount and TryInquireCoin and rebuilds after a failure.
 * TryDecodeReceive turns bytes or text into a transfer message. TryInquireCoin then asks a minter
 * of the scheme service for the coin's payload and consumed state, and the result reports the
 * amount, the references and whether the coin was already consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DORLERIA.Security;
using Applications.Chat.Data;
using Applications.Chat.Data.Wallet;
using Common;
using MIBEVIA;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Messages;
using MIBEVIA.Network;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

namespace Applications.Chat.Services.Wallet.VX
{
    /// <summary>
    /// The VX coin wallet scheme.
    /// </summary>
    internal class MibeViaScheme : Scheme
    {
        public const string DefaultSchemeURI = "https://mibevia.net/";
        /// <summary>
        /// Not readonly, because the Client getter swaps in a fresh Lazy when the current task has
        /// faulted or been canceled.
        /// </summary>
        private Lazy<Task<VxClientNode>> _client;

        public static string DefaultSchemeRID => "{CHAT.R.VoucherScheme.MIBEVIA.Title}";

        public override string HeaderRID => DefaultSchemeRID;

        /// <summary>
        /// Scheme here is the ISchemeManager property below, built from the URI passed to the
        /// constructor, not the base class.
        /// </summary>
        public override string SchemeURI => Scheme.SchemeURI;

        public ISchemeManager Scheme { get; }

        public Task<VxClientNode> Client
        {
            get
            {
                var lazy = this._client;
                // A task that is still running is returned as is, so concurrent callers await the
                // same connection attempt.
                var task = lazy.Value;
                if (task.IsFaulted || task.IsCanceled)
                {
                    // The swap only happens if _client still holds the Lazy read above. If another
                    // caller replaced it first, the exchange leaves that one in place and the
                    // re-read below picks it up, so each failure starts only one new connection
                    // attempt.
                    Interlocked.CompareExchange(ref this._client, new Lazy<Task<VxClientNode>>(ValidateClient), lazy);
                    task = this._client.Value;
                }
                return task;
            }
        }

        public MibeViaScheme(string schemeuri)
        {
            this.Scheme = new SchemeManager(schemeuri);
            // The connection starts only on first use, and the same task is shared by all callers;
            // a faulted or canceled task is replaced on the next use.
            this._client = new Lazy<Task<VxClientNode>>(ValidateClient);
        }

        /// <summary>
        /// Overrides the shared property.
        /// </summary>
        protected override bool ShowVerbose => base.ShowVerbose || ClassTrace.IsTraceEnabled(typeof(MibeViaScheme));

        /// <summary>
        /// Validate the client.
        /// </summary>
        /// <returns>The task of client.</returns>
        private async Task<VxClientNode> ValidateClient()
        {
            Trace(ShowVerbose, $"M5066-13: connecting client ...");
            var client = await VxClientFactory.CreateClient(this.Scheme);
            return client;
        }

        /// <summary>
        /// Overrides the scheme class function to identify the voucher units.
        /// </summary>
        /// <returns>the resulting work.</returns>
        protected override VoucherUnitCollection ValidateVoucherKinds()
        {
            // This scheme offers a single unit, CHF.
            var result = new VoucherUnitCollection
            {
                Kinds = new List<VoucherUnitDescriptor>(),
            };
            result.Kinds.Add(new VoucherUnitDescriptor
            {
                Unit = "CHF",
                HeaderRID = "{CHAT.R.VoucherKind.CHF}",
            });
            return result;
        }

        /// <summary>
        /// Overrides the scheme class function to create qualified names.
        /// </summary>
        /// <returns>the wallet account URI.</returns>
        protected override string DeriveAccountURI(Security.Context.ISecurityContext owner, string label)
        {
            // To derive a unique account URI, we use:
            // 1. Scheme URI
            // 2. Account owner's key idenfier * successful account identification method
            // 3. Account owner's common name * unique per key identifier
            // 4. Account label * unique per principal
            // The four string values above are concatentated using the standard separator char ':'
            // to be human readable and parseable.
            string result = new[] { this.SchemeURI, owner.KeyIdentifier, owner.CommonName, label }
                .ToSeparatorList(":");
            return result;
        }

        protected override async Task<Account> TryOpenAccount(IAccountEntry entry, AccountOpenParameters p)
        {
            // Awaiting Client may start the connection on the first account open, and a failed
            // connection surfaces here as an exception.
            var client = await this.Client;
            var schemeservice = client.GetSchemeService();
            Account result = new MibeViaAccount(client, entry, p);
            return result;
        }

        public override async Task<ReceiveDecodeResult> TryDecodeReceive(object argument)
        {
            byte[] encoded;
            // Bytes are used as given, while text is trimmed and read as ASCII, so the transfer is
            // decoded from a byte form either way.
            switch (argument)
            {
                case byte[] bytes:
                    {
                        encoded = bytes;
                        break;
                    }
                case string text:
                    {
                        encoded = Encoding.ASCII.GetBytes(text.Trim());
                        break;
                    }
                case null:
                    {
                        throw new ArgumentNullException(nameof(argument));
                    }
                default:
                    {
                        throw new NotSupportedException($"E5094-15: argument type [{argument.GetType().Name}] not supported.");
                    }
            }
            var transfer = TransferDecoder.TryDecodeTransferMessage(encoded);
            // The decoded message is completed from the network, where the inquiry fills in the
            // vouchers, references, sender block key and consumed state.
            transfer = await this.TryInquireCoin(transfer);
            var result = new ReceiveDecodeResult
            {
                CanReceive = true,
                WasConsumed = transfer.WasConsumed,
                SchemeURI = this.SchemeURI,
            };
            Check(transfer.Vouchers != null, $"E5095-14: transfer voucher amount required.");
            result.TransactionAmount = transfer.Vouchers
                .Select(ChatVxConverter.Vx2VaAmount)
                    .TheOneAndOnly();
            // A missing reference list counts as empty. Only the text and URI reference types are
            // copied, and when one type repeats, the last element wins.
            foreach (var eref in transfer.References ?? Enumerable.Empty<ReferenceElement>())
            switch(eref.TypeID)
            {
                case "urn:mibevia.net:reftext":
                    result.ReferenceText = eref.TextContent;
                    break;
                case "urn:mibevia.net:refuri":
                    result.ReferenceURI = eref.TextContent;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Splits the transfer coin into a minter token and a sender secret, then sends the token
        /// to a minter chosen by the scheme service. It decrypts the returned payload with the
        /// sender secret and the block key from the response, then updates the same message object
        /// in place and returns it.
        /// </summary>
        private async Task<TransferMessage> TryInquireCoin(TransferMessage transfer)
        {
            var token = CoinComputations.DecodeTransferCoin(transfer.Coin);
            var client = await this.Client;
            var schemeservice = client.GetSchemeService();
            var minter = await schemeservice.SelectMinter();
            var request = new MeltRequest
            {
                MinterToken = token.MinterToken,
            };
            var response = await minter.Melt(request);
            var payload = CoinComputations.DecryptCoinPayload(token.SenderSecret, response.SenderBlockKey, response.Payload);
            Trace(ShowVerbose, $"M5095-13: coin inquiry result:",
                response.ToDebugString(),
                payload.ToDebugString());
            transfer.Vouchers = payload.Vouchers;
            transfer.References = payload.References;
            transfer.BlockIdentifier = response.SenderBlockKey;
            transfer.WasConsumed = response.WasConsumed;
            return transfer;
        }
    }
}
