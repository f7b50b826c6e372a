using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using MIBEVIA;
using MIBEVIA.Data;
using MIBEVIA.Data.Accounts;
using MIBEVIA.Schemes;
using MIBEVIA.Serialization;
using MIBEVIA.Services.Abstract;

namespace Applications.Chat.Services.Wallet.VX
{
    /// <summary>
    /// The vx account.
    /// </summary>
    internal class VxAccount5066 : AccountBase
    {
        /// <summary>
        /// Gets vx account entry.
        /// </summary>
        public IAccountEntry AE { get; }

        /// <summary>
        /// Cast the MibeViaAccount.
        /// </summary>
        public MibeViaAccount VCA { get; }

        /// <summary>
        /// Initialize a new instance of the VxAccount5066 class.
        /// </summary>
        /// <param name="scheme">The scheme.</param>
        /// <param name="entry">The account entry.</param>
        /// <param name="vca">The account for which will be open.</param>
        public VxAccount5066(ISchemeService scheme, IAccountEntry entry, MibeViaAccount vca)
            : base(scheme)
        {
            // Both arguments are required; the owning account supplies its own entry and itself as
            // the document store.
            AE = entry ?? throw new ArgumentNullException(nameof(entry));
            VCA = vca ?? throw new ArgumentNullException(nameof(vca));
        }

        /// <summary>
        /// Overrides the instance function to load data from the document store into the account.
        /// </summary>
        protected override void LoadOverride()
        {
            // Blocks come from the raw blobs that the owning account collected while reading
            // "Block" history elements, so this returns nothing unless the document was loaded
            // first.
            var blocks = VCA.ReadVxBlocks()
                .Select(DecodeBlock)
                .ToArray();
            Trace(Verbose, $"M5069-12: loaded {blocks.Length} block(s) from account-book.");
            // Blocks until the load finishes, because the override is synchronous; a faulted load
            // is rethrown wrapped in an AggregateException.
            this.LoadBlocks(blocks).Wait();
        }

        /// <summary>
        /// Overrides the instance function to schedule all blocks for later storage to the document store.
        /// </summary>
        /// <param name="blocks">The blocks.</param>
        protected override void WriteOverride(IEnumerable<Block> blocks)
        {
            // The blocks are encoded lazily, one at a time, as the owner enumerates them, so a
            // serializer failure surfaces partway through writing.
            VCA.WriteVxBlocks(blocks.Select(EncodeBlock));
        }

        /// <summary>
        /// DER encoding must stay paired with DecodeBlock, so stored blobs read back as the same
        /// blocks.
        /// </summary>
        private byte[] EncodeBlock(Block block)
            => BlockSerializerDER.SerializeToArray(block);

        private Block DecodeBlock(byte[] data)
            => BlockSerializerDER.DeserializeFromArray(data);
    }
}
