/*
 * Implements a minter service that keeps account and coin records in a consensus system.
 * InitializeOverride reads the scheme manifest, builds the consensus system, and waits until the
 * service is registered and holds a group membership certificate; Join, Mint and Melt use the
 * Consensus set there, so initialization must finish first. Join checks the account's signature
 * over its first block and records a registration and an initial state under the account anchor.
 * Mint moves the account's last block key forward and attaches an in-flight coin under a key
 * derived from the scheme URI and a random minter token. Melt either inspects that coin or
 * consumes it by replacing it with a receipt, and each handler marks the context failed and
 * rethrows on error.
 */
using DRATAVEL;
using DRATAVEL.Data;
using Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Exceptions;
using MIBEVIA.Messages;
using MIBEVIA.Network.Client;
using MIBEVIA.Schemes;
using MIBEVIA.Security;
using MIBEVIA.Services.Abstract;

namespace MIBEVIA.Network.Services
{
    public class VxMinterService : MinterService
    {
        /// <summary>
        /// Number of random bytes generated for each new minter token.
        /// </summary>
        public const int MinterTokenLength = 6;
        /// <summary>
        /// Upper bound on the registration and membership loop during initialization.
        /// </summary>
        public static readonly TimeSpan ServiceRegistrationTimeout = TimeSpan.FromSeconds(10.0);

        public IConsensusSystem Consensus
        {
            get;
            private set;
        }

        public override ICredential Credential
        {
            get;
        }

        public override ServiceKind Kind => (ServiceKind.minter);

        public string Location => (Manifest?.CoinRepositoryURI);

        protected ICUBE4365Client Repository 
        { 
            get; 
            private set; 
        }

        public override string SchemeURI
        {
            get;
        }

        private DisposalContext Disposal
        {
            get;
        }

        /// <summary>
        /// Pairs an in-flight coin record with the consensus key it is attached under.
        /// </summary>
        private class MinterCoinInfo
        {
            public CoinInFlight CIF;
            public byte[] CoinConsensusKey;
        }

        public VxMinterService(string schemeuri, ICredential credential)
        {
            SchemeURI = (schemeuri ?? throw new ArgumentNullException(nameof(schemeuri)));
            Credential = (credential ?? throw new ArgumentNullException(nameof(credential)));
            Disposal = new DisposalContext(true);
        }

        protected override bool ShowEvents => (false);

        protected bool ShowAnchors => (false);

        protected bool ShowAttach => (false);

        protected bool Verbose => (false);

        protected bool ShowIO => (ClassTrace.IsTraceEnabled(typeof(Diagnostics.VxServiceMessageTraceFlag)));

        /// <summary>
        /// Logs a warning with the stack trace before throwing, so a failed precondition is logged
        /// even if a caller catches the exception.
        /// </summary>
        protected void Check( bool condition, string message)
        {
            if (!condition)
            {
                Warning(true, message, Log.GetStackTrace());
                throw new ApplicationException(message);
            }
        }

        protected override async Task InitializeOverride() 
        {
            Trace(true, "M5062-12: VX minter " + base.GetKeyID20() + " initialize ...");
            var manifest = await Scheme.GetManifest();
            // The two-argument GetSignerCredential overload is the one that fits SignerLookup.
            var consensus = new CubeConsensusSystem(manifest, Credential, true)
            {
                SignerLookup = GetSignerCredential
            };
            // Registered for disposal before the membership wait, so it is tracked even if that
            // wait throws; Consensus is set only after the wait succeeds.
            Disposal.AddDisposal(consensus);
            await InitializeGroupMembershipCertificate(consensus);
            Consensus = consensus;
            Trace(true, "M5062-12: VX minter " + base.GetKeyID20() + " initialization completed.");
        }

        protected override async Task JoinOverride(MinterContext context, JoinRequest request, JoinResponse response) 
        {
            byte[] anchorkey;
            byte[] blockkey;
            AccountRegistration registration;
            AccountState saccount;
            Block block;

            try
            {
                context.SetSignatures(request.Signatures);

                // Build the first block and generate its key...

                block = BuildFirstBlock(context, request.ManifestItems);
                // This hash identifies the account's first block: it is checked against the
                // account signature, stored in the registration and signed by the minter.
                blockkey = SecurityConverter.GetBlockTBSHash(block);

                // Verify the account signature on the first block...

                if (!context.VerifyAccountSignature(blockkey))
                {
                    throw new SignatureException("E5062-32: invalid account signature.");
                }

                // Get (or create) the account registration for the client...

                anchorkey = context.AccountAnchor;
                registration = await Consensus.QueryAccountRegistration(anchorkey);

                // A repeated Join with the same first block passes through; a different first
                // block for an existing anchor fails.
                if (registration == null)
                {
                    // Create the account registration record...

                    registration = new AccountRegistration();
                    registration.FirstBlockKey = blockkey;
                    // The registration is attached with a default timestamp, while the account
                    // state below uses the request timestamp.
                    await Consensus.Attach(anchorkey, registration, default, null);
                }
                else if (!registration.FirstBlockKey.SequenceEqual(blockkey))
                {
                    throw new InvalidOperationException("E5062-21: account registration failed.");
                }

                // Create an initial account state for this account...

                saccount = await Consensus.QueryAccountState(anchorkey);

                // An existing state is left untouched, so a repeated Join does not reset
                // LastBlockSequence or LastBlockKey.
                if (saccount == null)
                {
                    saccount = new AccountState();
                    saccount.AccountIdentifier = context.AccountIdentifier;
                    saccount.LastBlockSequence = 0; // Create...
                    saccount.LastBlockKey = blockkey;
                    await Consensus.Attach(anchorkey, saccount, context.Timestamp, null);
                }
                else
                {
                }

                // Return minter signature(s)...

                response.Signatures = new List<Data.Signature>()
                {
                    context.ComputeMinterSignature(blockkey, SignatureKind.MinterAccountRegistration)
                };
            }
            catch (Exception fault)
            {
                context.SetFailed(fault);
                throw fault.PreserveStackTrace();
            }
        }

        protected override async Task MintOverride(MinterContext context, MintRequest request, MintResponse response) 
        {
            bool isreplay = false;
            byte[] accountkey;
            byte[] bslast;
            byte[] bsnext;
            byte[] sendertoken;
            BlockSignatureStatus sigstat;
            AccountState saccount;
            MinterCoinInfo coininfo;

            try
            {
                // Set the signatures from the request...

                context.SetSignatures(request.Signatures);

                // Validate the request block keys...

                bslast = ValidateBlockKey(request.Last);
                // Both keys are required and must be exactly 32 bytes long.
                bsnext = ValidateBlockKey(request.Next);
                sendertoken = request.SenderToken;
                accountkey = context.AccountAnchor;

                // Verify that the account is registered in the consensus system...

                saccount = await Consensus.QueryAccountState(accountkey);

                if (saccount == null)
                {
                    throw new ApplicationException("E2053-01: VXCM account not registered.");
                }

                // If the state is at K1 and the request is Last=K1, Next=K2, this is a new mint
                // and the state moves to K2. Sending the same request again finds the state at K2,
                // which equals Next, and is treated as a replay.
                if (AreEqual(saccount.LastBlockKey, bslast))
                {
                    // Regular request...
                }
                else if (AreEqual(saccount.LastBlockKey, bsnext))
                {
                    // Replay...

                    isreplay = true;
                    Trace(true, LogSeverity.warning, "M5076-19: TODO: VXCM replay MINT, checks?.");
                }
                else
                {
                    throw new ApplicationException(
                        "E2053-07: VXCM account state mismatch, requested: " + DigestFormatter.To20String(bslast) +
                        ", most-recent: " + DigestFormatter.To20String(saccount.LastBlockKey));
                }

                // Verify any block signatures and obtain the signers...

                sigstat = await new BlockSignatureValidator(CredentialLookup, BlockValidationMode.MinterCoin)
                    .WithCredential(context.AccountCredential)
                    .WithDigestOfBalance(request.DigestOfBalance)
                    .WithSignatures(request.Signatures)
                    .WithScheme(Scheme)
                    .WithBlockKey(bsnext)
                    .VerifySignatures();

                if (!sigstat.IsValid)
                {
                    throw new ApplicationException("E5064-34: VXCM signature requirements.", sigstat.Error);
                }

                if (!isreplay)
                {
                    coininfo = CoinCreate(bsnext, request.SenderToken, request.Payload, request.DigestOfVouchers);
                }
                else
                {
                    // Reuse the parameters of the most recent coin attachment...

                    coininfo = new MinterCoinInfo();
                    // A replay reuses the last minted coin, so the same consensus key is rewritten
                    // and the client receives the same minter token again.
                    coininfo.CIF = saccount.LastMintedCoin;
                    coininfo.CoinConsensusKey = CoinComputations.GetCoinConsensusKey(SchemeURI, coininfo.CIF.MinterToken);
                }

                // Update the account state...

                saccount.LastBlockKey = bsnext;
                saccount.LastMintedCoin = coininfo.CIF;
                await Consensus.Attach(accountkey, saccount, default, null);

                // Attach the coin in-flight...

                await Consensus.Attach(coininfo.CoinConsensusKey, coininfo.CIF, default, null);

                // Return the minter signature...

                response.Signatures = new List<Data.Signature>()
                {
                    context.ComputeMinterSignature(bsnext, SignatureKind.MinterCoin)
                };

                // The client passes this token to Melt to locate the coin.
                response.MinterToken = coininfo.CIF.MinterToken;
            }
            catch (Exception fault)
            {
                Warning(true, "W5063-27: VXCM method MINT failed: " + fault.Message, fault);
                context.SetFailed(fault);
                throw fault.PreserveStackTrace();
            }
        }

        protected override async Task MeltOverride(MinterContext context, MeltRequest request, MeltResponse response) 
        { 
            bool replay = false;
            byte[] coinanchor;
            byte[] brnext;
            byte[] payload;
            byte[] digestofvouchers;
            byte[] sbkey;
            AccountState saccount;
            CoinAttachment coina;

            try
            {
                Trace(ShowIO, LogSeverity.network, "R5065-09: VXCM ----> MELT:", ObjectDebugFormatter.ToDebugString(request));

                // Set the signatures from the request...

                context.SetSignatures(request.Signatures);

                // Validate the request-specified block keys...
                // The optional next-key may be specified (MELT 1:1 vs 1:0).

                brnext = ValidateBlockKey(request.Next, true);
                bool consume = (brnext != null);
                context.FlowName = (consume) ? "CONSUME" : "INQUIRE";

                // Compute the key into the network-shared ledger...

                coinanchor = CoinComputations.GetCoinConsensusKey(SchemeURI, request.MinterToken);

                // Attempt to locate any coin in the consensus system...
                // This may not exist if the service does not have the transaction committed.
                // Returning the current COIN state to the client directs it to refresh.

                coina = await Consensus.QueryCoin(coinanchor);
                context.ReportMessage("M5077-09: COIN attachment found:\n" + ObjectDebugFormatter.ToDebugString(coina));

                // Perform exhaustive validation on the requested coin
                // and its interaction with the target account...

                if (coina is CoinReceipt creceipt)
                {
                    if (consume)
                    {
                        if (!brnext.SequenceEqual(creceipt.ReceiverBlockKey))
                        {
                            throw new ApplicationException("E5077-10: coin consumed.");
                        }
                    }

                    sbkey = creceipt.SenderBlockKey;
                    digestofvouchers = creceipt.DigestOfVouchers;
                    payload = creceipt.Payload;
                    replay = true;
                    response.WasConsumed = true;
                }
                else if (coina is CoinInFlight cif)
                {
                    if (consume)
                    {
                        // Consumption requires the sender token recorded when the coin was minted.
                        if (!request.SenderToken.SequenceEqual(cif.SenderToken))
                        {
                            throw new ApplicationException("E5077-09: coin invalid.");
                        }
                    }
                    else
                    { 
                        // Just inspection...
                    }

                    digestofvouchers = cif.DigestOfVouchers;
                    sbkey = cif.SenderBlockKey;
                    payload = cif.Payload;
                }
                else
                {
                    // Reached when no coin record exists or the record is of another type.
                    throw new ApplicationException("E5077-08: invalid COIN.");
                }

                if (consume)
                {
                    // The account signature over the next block key is checked even on a replay.
                    if (!context.VerifyAccountSignature(brnext))
                    {
                        throw new ApplicationException("E5077-15: account signature missing.");
                    }

                    // Update the account state...

                    saccount = await Consensus.QueryAccountState(context.AccountAnchor);

                    // Existence of the first record determines whether to update...

                    if (replay == false)
                    {
                        if (saccount == null)
                        {
                            throw new ApplicationException("E2053-01: VXCM account not registered.");
                        }

                        // Attach the coin receipt (COIN attachment)...

                        var receipt = new CoinReceipt();
                        receipt.SenderBlockKey = sbkey;
                        receipt.ReceiverBlockKey = brnext;
                        receipt.DigestOfVouchers = digestofvouchers;
                        receipt.Payload = payload;
                        // The receipt overwrites the record at the coin anchor, so later Melt
                        // calls take the receipt branch; it is attached before the account state.
                        await Consensus.Attach(coinanchor, receipt, context.Timestamp, null);

                        saccount.LastBlockKey = brnext;
                        await Consensus.Attach(context.AccountAnchor, saccount, context.Timestamp, null);
                        response.WasConsumed = true;
                    }

                    // Return the minter signature...

                    response.Signatures = new List<Data.Signature>()
                    {
                        context.ComputeMinterSignature(brnext, SignatureKind.MinterTransition, digestofvouchers)
                    };
                }

                // These fields are returned for both inquiry and consume.
                response.DigestOfVouchers = digestofvouchers;
                response.SenderBlockKey = sbkey;
                response.Payload = payload;

                Trace(ShowIO, LogSeverity.network, 
                    "R5065-09: VXCM <---- MELT" + ((consume) ? " (consume)" : " (inquiry)") + ((replay) ? " (replay)" : "") + ":", ObjectDebugFormatter.ToDebugString(response));
            }
            catch (Exception fault)
            {
                context.SetFailed(fault);
                throw fault.PreserveStackTrace();
            }
        }

        private MinterCoinInfo CoinCreate(byte[] senderblockkey, byte[] sendertoken, byte[] payload, byte[] digestofvouchers)
        { 
            // Generate a new random identifier for the minter over the stated length...

            var minteridentifier = SecurityConverter.CreateRandomBytes(MinterTokenLength);

            // Compute the key to the coin attachment for the consensus system...

            var consensuskey = CoinComputations.GetCoinConsensusKey(SchemeURI, minteridentifier);

            // Create the in-flight coin record...

            var inflight = new CoinInFlight();
            inflight.SenderBlockKey = senderblockkey;
            inflight.SenderToken = sendertoken;
            inflight.MinterToken = minteridentifier;
            inflight.DigestOfVouchers = digestofvouchers;
            inflight.Payload = payload;

            var result = new MinterCoinInfo();
            result.CIF = inflight;
            result.CoinConsensusKey = consensuskey;
            return (result);
        }

        /// <summary>
        /// (SVCOIN) VXMinter::initServiceGMC 
        /// </summary>
        private async Task InitializeGroupMembershipCertificate(CubeConsensusSystem consensus)
        {
            ServiceMembership membership = null;
            // The delay task is started once and checked at the top of each pass, so retries stop
            // after about ten seconds; a pass already running is not cut short.
            var timeout = Task.Delay(ServiceRegistrationTimeout);
            bool registered = false;
            int retry = 0;

            while (!timeout.IsCompleted)
            {
                // Installs the GMC for the service...

                if (!registered)
                {
                    Trace(true, "M5081-17: VX minter service-registration ...");

                    try
                    {
                        // Registration is retried with a one-second pause until it succeeds; after
                        // success only the membership query repeats.
                        await Scheme.RegisterService(Credential, ServiceKind.minter);
                    }
                    catch (Exception fault)
                    {
                        Warning(true, "W5085-12: VX minter service registration failed:", fault);
                        await Task.Delay(1000);
                        retry++;
                        continue;
                    }

                    registered = true;
                }

                try
                {
                    membership = await consensus.QueryServiceMembership(null);

                    if (membership != null)
                    {
                        break;
                    }
                    else
                    {
                        Trace(true, LogSeverity.warning, "M5085-06: VX minter GMC not found, delay ...");
                        await Task.Delay(1000);
                    }
                }
                catch (MembershipException fault)
                {
                    Trace(true, LogSeverity.warning, "W5081-18: VX minter GMC acquisition failed: " + fault.Message, fault);

                    // retry counts failed registrations and finished passes alike. If registration
                    // succeeds on the first try and the membership query throws, retry is 0, so
                    // the loop goes on without a delay; a second throw finds retry at 1 and is
                    // rethrown.
                    if (1 == retry)
                    {
                        throw;
                    }
                }

                retry++;
            }

            // The timeout elapsed before any membership record was returned.
            if (membership == null)
            {
                throw new MembershipException("E5085-10: VX minter " + GetKeyID20() + " service-registration unsuccessful.");
            }

            Trace(true, "M5081-10: VX minter GMC acquired.", ObjectDebugFormatter.ToDebugString(membership));
        }

        /// <summary>
        /// Walks the anchor's attachments from newest to oldest and returns the content key of the
        /// first one that passes IsValidAnchorRegistration, or null when the repository returns no
        /// more attachments.
        /// </summary>
        private async Task<byte[]> QueryMostRecentlyAttached(byte[] anchorkey, string contenttype)
        {
            // There are few remote mechanisms to effectively retrieve the latest value 
            // corresponding to a particular dataset. For now, we loop on inquiry...

            var qp = new QueryParameters();
            AttachResult found = null;
            qp.Direction = QueryDirection.Backward;
            qp.ContentType = contenttype;
            qp.ContentIndex = ".";

            while (found == null)
            {
                var request = new QueryRequest();
                request.AnchorKey = anchorkey;
                request.Parameters = qp;
                var response = await Repository.Query(request);

                if (response.Attachments is var attachments && attachments != null && attachments.Any())
                {
                    // These are in reverse chronological order, scan them...

                    foreach (var attachment in attachments)
                    {
                        // Moving Before to each scanned attachment's update time makes the next
                        // query continue from earlier entries.
                        qp.Before = attachment.UpdateTime;

                        if (IsValidAnchorRegistration(anchorkey, attachment))
                        {
                            found = attachment;
                            break;
                        }
                    }
                }
                else
                {
                    break;
                }
            }

            return (found?.ContentKey);
        }

        private async Task AttachMostRecentKey(byte[] anchorkey, byte[] blockkey, string contenttype)
        {
            Check(blockkey != null, "E5064-11: block-key required.");

            var ap = new AttachParameters();
            ap.ActionCode = AttachAction.Attach;
            ap.ContentType = contenttype;
            ap.ContentKey = blockkey;
            // Index "." matches the ContentIndex used by QueryMostRecentlyAttached.
            ap.Index = ".";

            var result = await Repository.Attach(anchorkey, new AttachParameters[] { ap });

            Trace(ShowAttach, "M5065-19: VXCM attach " +
                DigestFormatter.To20String(anchorkey) + ": " + DigestFormatter.To20String(blockkey) +
                " (" + contenttype + ")");
        }

        private bool IsValidBlockKey(byte[] blockkey)
        {
            // A valid block key is non-null and exactly 32 bytes.
            return blockkey != null && (32 == blockkey.Length);
        }

        private byte[] ValidateBlockKey(byte[] argument, bool canbenull = false)
        {
            // A null key is allowed only when canbenull is set; for example, null with canbenull
            // returns null, and a 31-byte key always throws.
            if (argument == null & canbenull)
            { }
            else if (!IsValidBlockKey(argument))
            {
                throw new ArgumentException("E5062-34: invalid block-key.");
            }

            return (argument);
        }

        private bool IsValidAnchorRegistration(byte[] anchorkey, AttachResult attachment)
        {
            Warning(true, "W5062-18: TODO: @IsValidAnchorRegistration?", ObjectDebugFormatter.ToDebugString(attachment));

            return (true);
        }

        private bool AreEqual(byte[] a, byte[] b)
        {
            // Equal when the comparer returns zero.
            return (ByteArrayComparer.CompareS(a, b) == 0);
        }

        /// <summary>
        /// (SVCOIN) VXMinter::lookupCredential 
        /// </summary>
        private Task<ICredential> CredentialLookup(CredentialData cdata)
        {
            return (Scheme.LookupCredential(SecurityConverter.GetKeyIdentifier(cdata)));
        }

        private ICredential GetSignerCredential(CredentialData cdata, ICredential account)
        {
            ICredential result;

            // The lookup order is this minter's credential, then the account's, then a scheme
            // lookup by key identifier, and otherwise a credential built directly from the data.
            if (SecurityConverter.Match(Credential, cdata))
            {
                result = (Credential);

            }
            else if (SecurityConverter.Match(account, cdata))
            {
                result = (account);
            }
            else if (cdata is Data.Credentials.SubjectKeyIdentifierData keydata)
            {
                // Blocks on the asynchronous lookup, because this delegate returns its result
                // synchronously.
                result = (Scheme.LookupCredential(keydata.KeyIdentifier).Result);
            }
            else
            {
                result = (SecurityConverter.GetCredential(cdata));
            }

            return (result);
        }

        private async Task<ICredential> GetSignerCredential(string username)
        {
            // Expects "name/keyid": the second segment is read as a Base32 key identifier, and any
            // further segments are ignored.
            var parts = username.Split('/');

            if (parts.Length < 2)
            {
                throw new ArgumentException("E5078-11: username with key-identifier required.");
            }

            if (!Base32Encoding.TryGetBytes(parts[1], out var keyid))
            {
                throw new ArgumentException("E5078-12: username key-identifier malformed.");
            }

            var result = await Scheme.LookupCredential(keyid);
            return (result);
        }
    }
}
