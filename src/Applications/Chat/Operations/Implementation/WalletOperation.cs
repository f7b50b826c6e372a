/*
 * Runs a chat wallet command by choosing one handler from its action string, and each handler
 * works through the wallet manager or the workspace and adds what it produces to the operation's
 * results. The manager is built only the first time a handler reads Manager, from the server
 * workspace, so installing, the status check and the voucher-kind listing never build it. Execute
 * keeps any exception, rethrows it, and in finally writes one log entry with the command and its
 * results when ShouldTrace allows. The transfer handlers share ValidateTransfer and the
 * PopulateTransferStatus overloads, and accounts, history records and transfer statuses get their
 * menu actions from ChatMenuFactory through a set of flags.
 */
namespace Applications.Chat.Operations.Implementation;

using Applications.Chat.Converters;
using Applications.Chat.Data;
using Applications.Chat.Data.Wallet;
using Applications.Chat.Operations.Abstract;
using Applications.Chat.Services;
using Applications.Chat.Services.Wallet;

using DORLERIA.Collections;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

using QUASADEX.Commands.Database.Parameters;
using QUASADEX.Commands.Database.Results;

using Common;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

internal class WalletOperation : Operation
{
    /// <summary>
    /// Lazy, so WalletFactory.GetWalletManager runs at most once and only when a handler first
    /// reads Manager.
    /// </summary>
    private readonly Lazy<WalletManager> _walletmanager;

    /// <summary>
    /// Falls back to "default" when the command or its action is null; this keeps the caller's
    /// casing, unlike the lowercased value Execute matches on.
    /// </summary>
    public override string ActionCode => Command?.Action ?? "default";

    public ChatWalletCommand Command { get; }

    public WalletManager Manager => _walletmanager.Value;

    public WalletOperation(OperationContext context): base(context)
    {
        // A direct cast, so a context whose command is not a ChatWalletCommand fails here with
        // InvalidCastException.
        Command = (ChatWalletCommand)context.Command;
        _walletmanager = new Lazy<WalletManager>(ValidateWalletManager);
    }

    private WalletManager ValidateWalletManager()
    {
        return WalletFactory.GetWalletManager(Server.Workspace);
    }
    
    public override async Task Execute()
    {
        Exception? error = null;

        try
        {
            var action = Command.Action ?? "default";
            // Matching is case-insensitive because of ToLower, so "Account-Open" reaches
            // AccountOpen; a null action becomes "default" and lists accounts.
            switch(action.ToLower())
            {
            case "default":
            case "account-listing":
                 await AccountListing();
                break;

            case "scheme-listing":
                 await SchemeListing();
                break;

            case "wallet-status":
                 await WalletStatusInquiry();
                break;

            case "wallet-install":
                 await WalletInstall();
                break;

            case "account-open":
                 await AccountOpen();
                break;

            case "account-status":
                 await AccountStatus();
                break;

            // Same path as account-open, but with CreateIf set so the manager may create the
            // account.
            case "account-create":
                await AccountOpen(createif: true);
                break;

            case "account-export":
                 await AccountExport();
                break;

            case "voucher-kind-listing":
                 await VoucherKindListing();
                break;

            case "voucher-transfer-validate":
                 await VoucherTransferValidate();
                break;

            case "voucher-transfer-status":
                 // The status and inquire actions differ only in whether the transfer's coin is
                 // also queried through the manager.
                 await VoucherTransferStatus(false);
                break;

            case "voucher-transfer-inquire":
                 await VoucherTransferStatus(true);
                break;

            case "voucher-transfer-effectuate":
                await VoucherTransferEffectuate();
                break;

            case "voucher-transfer-revert":
                await VoucherTransferRevert();
                break;

            case "voucher-transfer-send-report":
                await VoucherTransferSendReport();
                break;

            case "voucher-honoration-bind":
                await VoucherHonorationBind();
                break;

            case "account-history-listing":
                await AccountHistoryListing(decorate: true);
                break;

            case "account-history-listing-raw":
                // The raw listing skips resource IDs and menu actions on the records.
                await AccountHistoryListing(decorate: false);
                break;

            case "voucher-receive-validate":
                await VoucherReceiveValidate();
                break;

            case "voucher-receive-effectuate":
                await VoucherReceiveEffectuate();
                break;

            case "vxuri-analyze":
                await VxUriAnalyze();
                break;

            default:
                // An unknown action throws here, inside the try, so the catch and the trace below
                // also see this error.
                throw new ArgumentException($"E4564-02: wallet action {action.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
            }

        }
        catch (Exception x)
        {
            // Kept before rethrowing so the finally block can log it; a bare throw keeps the
            // original stack trace.
            error = x;
            throw;
        }
        finally
        {
            // Comparing with true lets a null answer count as "don't trace".
            if (ShouldTrace(error) == true)
            {
                error = error?.PruneToSignificant();
                // Success is logged at Information and failure at Debug, with the pruned exception
                // summary added to the header.
                Log.Create(error == null ? LogSeverity.Information : LogSeverity.Debug)
                    .WithHeader($"M4590-13: CHAT operation WALLET ({ActionCode})"
                        + (error != null ? $" failed [{error.GetType().Name}]" : " completed")
                        + (error == null ? ":" : $":\n{error.ToSummaryString()}"))
                    .WithFormattedData(Command)
                    .WithFormattedData(Context.Result)
                    .WithExceptionData(error)
                    .Submit();
            }
        }
    }

    private async Task SchemeListing()
    {
        Context.AddResult(await Manager.GetSchemeInfos());
    }

    private async Task WalletInstall()
    {
        // Installation happens only when the collections are an DORLERIA workspace; otherwise the call
        // does nothing and reports nothing.
        if (Collections is DORLERIAWorkspace workspace)
        {
            await WalletFactory.Install(workspace);
            // After installing, it reports the new status so the caller sees the installed state.
            await WalletStatusInquiry();
        }
    }

    private async Task WalletStatusInquiry()
    {
        WalletStatusResult result = new ();

        try
        {
            // Installation is detected by looking up the accounts manifest entry;
            // FileNotFoundException leaves IsInstalled at its default, while any other exception
            // propagates.
            _ = await Server.Workspace.ManifestCache.GetEntry(WalletFactory.AccountsPath);
            result.IsInstalled = true;
        }
        catch (FileNotFoundException)
        {
        }

        AddResult(result);
    }

    private async Task AccountListing()
    {
        // The manager is initialized before the listing is read.
        await Manager.Initialize();

        AccountInfoCollection result = await Manager.GetAccountInfos();

        foreach(AccountInfo info in result.Infos)
        {
            // Accounts in a list get child menus; a single account from AccountStatus gets the
            // non-child variant.
            PopulateMenuActions(info, ischild: true);
        }

        Context.AddResult(result);
    }

    private async Task AccountOpen(bool createif = false)
    {
        // Security always comes from the server default, while the scheme and the label come from
        // the command.
        var p = new AccountOpenParameters()
        {
            SchemeURI = Command.SchemeURI,
            Security = Server.DefaultSecurity,
            AccountLabel = Command.AccountLabel,
            CreateIf = createif
        };
        
        Trace(Verbose, "M4589-11: account open parameters:", p.ToDebugString());

        AccountInfo info = await Manager.OpenAccount(p);

        Trace(Verbose, "M4589-11: account open result:", info.ToDebugString());

        AddResult(info);
    }

    private async Task AccountStatus()
    {
        // In a DORLERIA workspace this runs the install, and through it adds a WalletStatusResult
        // before the account result.
        await WalletInstall();
        AccountInfo result = await Manager.GetAccountStatus(Command.AccountURI);
        PopulateMenuActions(result);
        AddResult(result);
    }
    
    private async Task AccountExport()
    {
        using var ms = new MemoryStream();

        await Manager.ExportAccount(Command.AccountURI, ms);
    }

    private async Task AccountHistoryListing(bool decorate = true)
    {
        RecordSetPaginationResult? pgr = null;
        var qparam = new WalletHistoryParameters();
        // Paging is applied only when the command carries pagination; otherwise the history is
        // read with default parameters and no pagination result is added.
        RecordSetPaginationParameters? rp = Command.Pagination;

        if (rp != null)
        {
            qparam.Offset = rp.Skip;
            // A Top of zero or less becomes 10; for example Top 0 and Skip 20 give Offset 20,
            // Fetch 10, and a pagination result with Top 10.
            qparam.Fetch = (0 < rp.Top) ? rp.Top : 10;
            qparam.SortingKey = rp.SortingKey;
            qparam.Descending = rp.SortDescending;
            pgr = new RecordSetPaginationResult()
            {
                Top = qparam.Fetch,
                Skip = rp.Skip,
            };
        }

        AccountHistoryCollection result = await Manager.ReadAccountHistory(Command.AccountURI, qparam);

        if (decorate)
        {
            PopulateMenuActions(result.Info, ischild: false);

            foreach (var record in result.Records)
            {
                // The doubled braces produce literal braces, so RecordType Transfer gives
                // "{CHAT.R.Account.History.Transfer}".
                record.RecordTypeRID = $"{{CHAT.R.Account.History.{record.RecordType}}}";
                
                // A coin-status resource ID is set only when the disposition is not the enum's
                // default value.
                if (record.CoinDisposition != default)
                {
                    record.CoinStatusRID = $"{{CHAT.R.Coin.Status.{record.CoinDisposition}}}";
                }

                record.Actions = PopulateMenuActions(record);
            }
        }

        if (pgr != null)
        {
            // The total comes from the history result, and the pagination result is added ahead of
            // the collection.
            pgr.Total = result.TotalCount;
            AddResult(pgr);
        }

        AddResult(result);
    }

    private async Task VoucherKindListing()
    {
        AddResult(VoucherUnitFactory.GetDefaultVoucherUnits());
        // Awaiting a completed task only satisfies the async signature; the work itself is
        // synchronous.
        await Task.FromResult(0);
    }

    private async Task VoucherTransferValidate()
    {
        TransferStatus result = await ValidateTransfer();
        AddResult(result);
    }

    private async Task VoucherTransferStatus(bool inquirecoin = false)
    {
        var accounturi = Command.AccountURI;
        // The block is read by its key, and anything that isn't a transfer is rejected before the
        // account is read.
        AccountHistoryRecord record = await Manager.ReadBlock(accounturi, Command.BlockKey);
        
        if (!record.IsTransfer)
        {
            throw new ArgumentException("E4598-20: specified block is not a transfer.");
        }

        AccountInfo info = await Manager.GetAccountStatus(accounturi);
        TransferStatus result = PopulateTransferStatus(info, record);

        if (inquirecoin)
        {
            if (record.Transfer is { Coin: { } coin })
            {
                TransferInquiryResult inqres = await Manager.InquireCoin(accounturi, coin);
                
                // The inquiry can only replace an InFlight disposition, and never with Received:
                // InFlight with Received stays InFlight, and InFlight with any other value takes
                // that value.
                if((result.Disposition == TransferDisposition.InFlight) && (inqres.Disposition != TransferDisposition.Received))
                {
                    result.Disposition = inqres.Disposition;
                }

                // Forward reports are attached only when the inquiry returned at least one.
                if (inqres.Reports?.Any() == true)
                {
                    result.Forwards = new WalletReportCollection()
                    {
                        Reports = inqres.Reports
                    };
                }
            }
            else
            {
                // With no coin to ask about, a warning is raised and the disposition becomes
                // Unspecified.
                Warning(true, "E5070-19: transfer coin unavailable.");
                result.Disposition = TransferDisposition.Unspecified;
            }
        }

        // Decorating after the disposition is final keeps the coin-in-flight menu flag in line
        // with it.
        DecorateTransferStatus(result);
        AddResult(result);
    }

    private async Task VoucherTransferEffectuate()
    {
        // The amount and references are checked again from the command here, so a bad amount fails
        // before any transfer is made.
        var status = await ValidateTransfer();

        var p = new TransferParameters()
        {
            Amount = status.TransactionAmount,
            ReferenceText = status.ReferenceText,
            ReferenceURI = status.ReferenceURI,
            ExpirationDate = status.ExpirationDate,
        };
        
        status.Transfer = await Manager.Transfer(Command.AccountURI, p);
        // Set right after the transfer returns, so DecorateTransferStatus gives the coin-in-flight
        // menu.
        status.Disposition = TransferDisposition.InFlight;
        DecorateTransferStatus(status);

        AddResult(status);
    }

    private async Task VoucherTransferRevert()
    {
        var accounturi = Command.AccountURI;
        var transfer = Command.TransferText;
        // The command's transfer text is passed to Receive for the command's account, and the
        // receive result is returned.
        ReceiveResult result = await Manager.Receive(accounturi, transfer);
        AddResult(result);
    }

    private async Task VoucherTransferSendReport()
    {
        var accounturi = Command.AccountURI;
        AccountHistoryRecord record = await Manager.ReadBlock(accounturi, Command.BlockKey);

        // The report takes the coin from the stored block, gets a timestamp from UniqueTimeSource
        // and is written into the account history; the capture result echoes it.
        var cointransfer = new WalletTransferReport()
        {
            Kind = "Message",
            Coin = record.Transfer.Coin,
            PublicationIdentifier = Command.PublicationIdentifier,
            Timestamp = UniqueTimeSource.GetUniqueTime(),
            Recipient = Command.Recipient
        };

        await Manager.WriteHistory(accounturi, cointransfer);

        var result = new WalletCaptureResult();
        result.Capture = cointransfer;
        AddResult(result);
    }

    private string GetTransferText()
    {
        string? result;
        
        // Order of precedence: inline transfer text that isn't blank, then a file named in the
        // command, otherwise an error.
        if (!string.IsNullOrWhiteSpace(Command.TransferText))
        {
            result = Command.TransferText;
        }
        else if (Command.FileName is { } filename)
        {
            // The file is opened through the collections by parsed path and read whole; disposing
            // the reader also closes the stream.
            using var sr = new StreamReader(Collections.OpenRead(
                PathBuilder.Parse(filename)));

            result = sr.ReadToEnd();
        }
        else
        {
            throw new ArgumentException("E4604-16: voucher transfer-text or coin unavailable.");
        }

        return result;
    }

    private async Task VoucherReceiveValidate()
    {
        var transfertext = GetTransferText();
        // Decoding yields candidate accounts; the transfer text is echoed back so a later
        // effectuate call can send it again.
        ReceiveStatus result = await Manager.TryDecodeReceive(transfertext);
        result.TransferText = transfertext;

        var auri = Command.AccountURI;

        // The command's account is chosen only if it is among the decoded candidates; otherwise
        // the decoder's own choice stays.
        if (auri != null && result.Accounts.Where(a => a.AccountURI == auri).Any())
        {
            result.AccountURI = auri;
        }

        AddResult(result);
    }

    private async Task VoucherReceiveEffectuate()
    {
        var transfertext = GetTransferText();
        var defaccount = Command.AccountURI;
        ReceiveResult result = await Manager.Receive(defaccount, transfertext);
        AddResult(result);
    }

    private async Task VoucherHonorationBind()
    {
        string pubid = Command.PublicationIdentifier;
        // For example, account "acc1" and block "b7" give "wallet:acc1/b7".
        string trxuri = $"wallet:{Command.AccountURI}/{Command.BlockKey}";

        var p = new PublicationReportParameters()
        {
            Actor = UserName,
            ManifestKind = ManifestKind.Message,
            References = new (),
        };

        p.References.Add(new PublicationReference()
        {
            Relation = "HonoredBy",
            PublicationIdentifier = trxuri,
        });

        // A HonoredVia reference is added only when the command names a message.
        if (Command.MessageIdentifier is { } midid)
        {
            p.References.Add(new PublicationReference()
            {
                Relation = "HonoredVia",
                PublicationIdentifier = midid
            });
        }

        Collections.GetService<IPublicationManager>(out var pubman);

        Trace(true, "W5105-11: @VoucherHonorationBind:", p.ToDebugString());

        // Reports an Honored event on the publication, with the wallet block and any message as
        // references.
        await pubman.Report(pubid, PublicationEventKind.Honored, p);
    }

    private Task VxUriAnalyze()
    {
        var result = new VxUriNotification();
        AddResult(result);
        return Task.FromResult(0);
    }

    private VoucherAmount ValidateAmount(AccountInfo ainfo, VoucherAmount? argument)
    {
        var result = new VoucherAmount();

        // A null amount or blank text fails here, before any parsing.
        if (string.IsNullOrWhiteSpace(argument?.AmountText))
        {
            throw new ArgumentException("E4605-04: amount specification required.");
        }

        // decimal.TryParse follows the current culture; "12.50" gives 12.50m where the period is
        // the decimal separator.
        if(!decimal.TryParse(argument.AmountText, out decimal a))
        {
            throw new ArgumentException("E4594-08: amount malformed.");
        }

        // Without an explicit unit, the account's voucher kind is used.
        string u = argument.Unit ?? ainfo.VoucherKind;
        result = VoucherAmountOperations.FromDecimal(a, u);

        return result;
    }

    private TransferStatus PopulateTransferStatus(AccountInfo info)
    {
        return new TransferStatus()
        {
            SchemeHeaderRID = info.SchemeHeaderRID,
            AccountLabel = info.AccountLabel,
            Info = info,
        };
    }

    private void DecorateTransferStatus(TransferStatus result)
    {
        var flags = new ChatItemMenuFlags()
        {
            isvouchertransfer = true,
            iscoininflight = (result.Disposition == TransferDisposition.InFlight),
        };

        result.Actions = ChatMenuFactory.GetActions(flags).ToList();
    }

    private TransferStatus PopulateTransferStatus(AccountInfo info, AccountHistoryRecord record)
    {
        // Starts from the account-only status, then copies the amount, disposition, references and
        // transfer from the history record.
        var result = PopulateTransferStatus(info);

        result.TransactionAmount = record.TransactionAmount;
        result.Disposition = record.CoinDisposition;
        result.ReferenceText = record.ReferenceText;
        result.ReferenceURI = record.ReferenceURI;
        result.Transfer = record.Transfer;

        return result;
    }

    private async Task<TransferStatus> ValidateTransfer()
    {
        // Reads the account and builds the amount through ValidateAmount, which throws on missing
        // or malformed input; no transfer happens here.
        AccountInfo info = await Manager.GetAccountStatus(Command.AccountURI);
        TransferStatus result = PopulateTransferStatus(info);

        result.TransactionAmount = ValidateAmount(info, Command.TransactionAmount);
        result.ReferenceText = Command.ReferenceText;
        result.ReferenceURI = Command.ReferenceURI;
        return result;
    }

    private void PopulateMenuActions(AccountInfo info, bool ischild = false)
    {
        var flags = new ChatItemMenuFlags()
        {
            ischild = ischild,
            isaccount = true
        };

        // Menus are chosen only by the account and child flags.
        info.Actions = ChatMenuFactory.GetActions(flags).ToList();
    }

    private List<object> PopulateMenuActions(AccountHistoryRecord record)
    {
        // Flags come from the record's kind and coin state, and history rows are always treated as
        // children.
        var flags = new ChatItemMenuFlags()
        {
            isvouchertransaction = true,
            isvoucherreceive = record.IsReceive,
            isvouchertransfer = record.IsTransfer,
            iscoininflight = (record.CoinDisposition == TransferDisposition.InFlight),
            ischild = true,
        };

        return ChatMenuFactory.GetActions(flags).ToList();
    }
}
