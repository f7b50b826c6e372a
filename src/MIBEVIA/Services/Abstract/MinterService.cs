using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Messages;

namespace MIBEVIA.Services.Abstract
{
    /// <summary>
    /// Minter service: each join, mint and melt request runs, after the service's
    /// initialization, in its own <see cref="MinterContext"/> through the derived service.
    /// </summary>
    public abstract class MinterService : ServiceBase, IMinterService
    {
        public async Task<JoinResponse> Join(JoinRequest request)
        {
            await WaitInitialized();
            var response = new JoinResponse();
            await JoinOverride(new MinterContext(this, "JOIN"), request, response);
            return response;
        }

        public async Task<MintResponse> Mint(MintRequest request)
        {
            await WaitInitialized();
            var response = new MintResponse();
            await MintOverride(new MinterContext(this, "MINT"), request, response);
            return response;
        }

        public async Task<MeltResponse> Melt(MeltRequest request)
        {
            await WaitInitialized();
            var response = new MeltResponse();
            await MeltOverride(new MinterContext(this, "MELT"), request, response);
            return response;
        }

        protected abstract Task JoinOverride(MinterContext context, JoinRequest request, JoinResponse response);

        protected abstract Task MintOverride(MinterContext context, MintRequest request, MintResponse response);

        protected abstract Task MeltOverride(MinterContext context, MeltRequest request, MeltResponse response);

        /// <summary>
        /// The account's first block as the account built it: one manifest record with the
        /// account's public key, selector and manifest items (no signatures; its TBS hash is the
        /// key the account signed).
        /// </summary>
        protected Block BuildFirstBlock(MinterContext context, List<ManifestItem> manifestitems)
        {
            var manifest = new ManifestRecord
            {
                PublicKey = SecurityConverter.GetCredentialData(context.AccountCredential),
                AccountSelector = context.AccountSelector,
                ManifestItems = manifestitems,
            };

            return new Block
            {
                Records = new List<Record> { manifest },
            };
        }
    }
}
