using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using Applications.Chat.Data;
using Applications.Chat.Data.Wallet;
using Applications.Chat.Data.Wallet.Abstract;
using Applications.Chat.Diagnostics;
using Applications.Chat.Services.Wallet;
using Applications.Chat.Services.Wallet.Test;
using Applications.Chat.Services.Wallet.VX;
using Common;
using Security.Context;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Applications.Chat.Services
{
    /// <summary>
    /// The wallet of a workspace: the registry of its accounts (one file each in the wallet folder,
    /// @/accounts) and the voucher schemes they belong to. Accounts are found by their URI, which
    /// their scheme derives from owner and label.
    /// </summary>
    public class WalletManager : IWalletManager
    {
        private readonly object _syncroot = new object();
        private readonly Dictionary<string, AccountEntry> _entries;
        private readonly Dictionary<string, Task<Scheme>> _schemes;
        private Lazy<Task> _initialized;
        private bool _disposed;
        private readonly WalletNotificationAcquirer _acquirer;

        public ICollectionManager Collections { get; }

        /// <summary>
        /// The folder of the account files, e.g. [@, accounts].
        /// </summary>
        public string[] AccountsPath { get; }

        public int ID { get; }

        /// <summary>
        /// The schemes an account can be opened in: the well-known ones and the built-in offline
        /// test scheme.
        /// </summary>
        public IEnumerable<string> SchemeURIs =>
            WalletFactory.WellKnownsSchemes.Concat(new[] { TestScheme.DefaultSchemeURI });

        public WalletManager(ICollectionManager collections, string[] accountspath)
        {
            ID = ObjectNumberFactory.GetNextID();

            Collections = collections ?? throw new ArgumentNullException(nameof(collections));
            AccountsPath = accountspath ?? throw new ArgumentNullException(nameof(accountspath));

            _entries = new Dictionary<string, AccountEntry>();
            _schemes = new Dictionary<string, Task<Scheme>>();
            _initialized = new Lazy<Task>(LoadRegistry);
            // Notifications of kind "mibevia" (a voucher sent to one of the accounts) reach the wallet through it.
            _acquirer = new WalletNotificationAcquirer(this);
        }

        public override string ToString() => GetType().Name + "(" + ID.ToString() + ")";

        protected bool Verbose => WalletFactory.Verbose;

        private void Trace(bool condition, string message, params object[] data)
        {
            if (condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        private void Warning(bool condition, string message, params object[] data)
        {
            if (condition) Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
        }

        #region IWalletManager

        /// <summary>
        /// Reads the wallet folder once and registers every account found in it. A failed read is
        /// tried again by the next call.
        /// </summary>
        public async Task Initialize()
        {
            var initialized = _initialized;

            try
            {
                await initialized.Value;
            }
            catch
            {
                lock (_syncroot)
                {
                    if (_initialized == initialized)
                    {
                        _initialized = new Lazy<Task>(LoadRegistry);
                    }
                }
                throw;
            }
        }

        public async Task<AccountInfo> OpenAccount(AccountOpenParameters parameters)
        {
            parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));

            if (string.IsNullOrWhiteSpace(parameters.SchemeURI))
            {
                throw new ArgumentException("E5088-07: account scheme URI required.");
            }

            await Initialize();

            var scheme = await GetScheme(parameters.SchemeURI);

            // An explicit unit must be one the scheme offers.
            if (parameters.VoucherUnit != null && !scheme.IsUnitSupported(parameters.VoucherUnit))
            {
                throw new ArgumentException("E5088-08: voucher unit " + parameters.VoucherUnit.Quote() + " is not offered by scheme " + scheme.SchemeURI.Quote() + ".");
            }

            var accounturi = scheme.GetAccountIdentifier(parameters);
            parameters.AccountURI = accounturi;

            var entry = RegisterEntry(scheme, accounturi, parameters);
            var account = await entry.Account;

            if (account.Disposition == AccountDisposition.NotExisting)
            {
                if (!parameters.CreateIf)
                {
                    throw new FileNotFoundException("E5088-09: account " + accounturi.Quote() + " does not exist.");
                }

                Trace(Verbose, "M5088-10: establishing account " + accounturi.Quote() + " ...");

                await account.Establish();
            }

            return account.Info;
        }

        public async Task ExportAccount(string accounturi, Stream destination)
        {
            destination = destination ?? throw new ArgumentNullException(nameof(destination));

            var account = await GetAccount(accounturi);

            await account.Export(destination);
        }

        public async Task<WalletCaptureResult> WriteHistory(string accounturi, WalletElement argument)
        {
            var account = await GetAccount(accounturi);

            return await account.WriteHistory(argument);
        }

        /// <summary>
        /// Asks the schemes of the wallet (those of its accounts, then the others it knows) to
        /// decode the transfer; the first that can receive it gives the result, with the accounts
        /// of that scheme and unit that can take it. A transfer no scheme decodes gives a result
        /// that cannot receive, carrying the last decoding error.
        /// </summary>
        public async Task<ReceiveStatus> TryDecodeReceive(object argument)
        {
            await Initialize();

            var result = new ReceiveStatus()
            {
                Accounts = new List<AccountInfo>(),
            };

            ReceiveDecodeResult decoded = null;

            foreach (var scheme in await GetDecodingSchemes())
            {
                ReceiveDecodeResult attempt;

                try
                {
                    attempt = await scheme.TryDecodeReceive(argument);
                }
                catch (Exception ex)
                {
                    attempt = new ReceiveDecodeResult() { Error = ex };
                }

                decoded = attempt;

                if (attempt.CanReceive && attempt.Error == null)
                {
                    break;
                }
            }

            decoded = decoded ?? new ReceiveDecodeResult()
            {
                Error = new NotSupportedException("E5088-11: no voucher scheme available."),
            };

            result.DecodeResult = decoded;

            if (decoded.CanReceive && decoded.Error == null)
            {
                result.TransactionAmount = decoded.TransactionAmount;
                result.ReferenceText = decoded.ReferenceText;
                result.ReferenceURI = decoded.ReferenceURI;

                foreach (var entry in GetEntries().Where(e => e.Scheme.SchemeURI == decoded.SchemeURI))
                {
                    try
                    {
                        var account = await entry.Account;

                        if (account.Disposition == AccountDisposition.Active &&
                            (decoded.TransactionAmount?.Unit == null || decoded.TransactionAmount.Unit == account.VoucherUnit))
                        {
                            result.Accounts.Add(account.Info);
                        }
                    }
                    catch (Exception ex)
                    {
                        Warning(true, "W5088-12: account " + entry.AccountURI.Quote() + " unavailable: " + ex.Message);
                    }
                }

                result.AccountURI = result.Accounts.Select(a => a.AccountURI).FirstOrDefault();
            }

            Trace(Verbose, "M5088-13: receive decoded:", result.ToDebugString());

            return result;
        }

        #endregion

        #region Accounts

        public async Task<AccountInfoCollection> GetAccountInfos()
        {
            await Initialize();

            var result = new AccountInfoCollection()
            {
                Infos = new List<AccountInfo>(),
            };

            foreach (var entry in GetEntries())
            {
                try
                {
                    var account = await entry.Account;

                    result.Infos.Add(account.Info);
                }
                catch (Exception ex)
                {
                    // One broken account does not hide the others: it is listed as unavailable.
                    ex = ex.PruneToSignificant();

                    result.Infos.Add(new AccountInfo()
                    {
                        AccountURI = entry.AccountURI,
                        AccountLabel = entry.AccountLabel,
                        SchemeURI = entry.Scheme.SchemeURI,
                        SchemeHeaderRID = entry.Scheme.HeaderRID,
                        VoucherKind = entry.Unit,
                        OwnerUPN = entry.Parameters.Security?.UserName,
                        Disposition = AccountDisposition.Unavailable,
                        DispositionRID = "{CHAT.R.AccountDisposition." + AccountDisposition.Unavailable.ToString() + "}",
                        ErrorMessage = ex.Message,
                    });
                }
            }

            return result;
        }

        public Task<VoucherSchemeInfoCollection> GetSchemeInfos()
        {
            var result = new VoucherSchemeInfoCollection()
            {
                Schemes = SchemeURIs.Select(uri => new VoucherSchemeInfo()
                {
                    SchemeURI = uri,
                    SchemeRID = uri == TestScheme.DefaultSchemeURI ? TestScheme.DefaultSchemeRID : MibeViaScheme.DefaultSchemeRID,
                }).ToList(),
            };

            return Task.FromResult(result);
        }

        public async Task<AccountInfo> GetAccountStatus(string accounturi)
        {
            var account = await GetAccount(accounturi);

            return account.Info;
        }

        public async Task<AccountHistoryCollection> ReadAccountHistory(string accounturi, WalletHistoryParameters parameters)
        {
            var account = await GetAccount(accounturi);

            return await account.ReadHistory(parameters ?? new WalletHistoryParameters());
        }

        public async Task<AccountHistoryRecord> ReadBlock(string accounturi, string blockkey)
        {
            if (string.IsNullOrEmpty(blockkey))
            {
                throw new ArgumentException("E5088-14: block key required.");
            }

            var account = await GetAccount(accounturi);

            return await account.ReadBlock(blockkey);
        }

        public async Task<TransferInquiryResult> InquireCoin(string accounturi, string coin)
        {
            var account = await GetAccount(accounturi);

            return await account.InquireTransfer(new TransferInquiryRequest() { Coin = coin });
        }

        public async Task<TransferResult> Transfer(string accounturi, TransferParameters parameters)
        {
            var account = await GetAccount(accounturi);

            return await account.Transfer(parameters ?? throw new ArgumentNullException(nameof(parameters)));
        }

        /// <summary>
        /// Receives the transfer text into the given account, or, without one, into the first
        /// account that can take it.
        /// </summary>
        public async Task<ReceiveResult> Receive(string accounturi, string transfertext)
        {
            if (string.IsNullOrWhiteSpace(transfertext))
            {
                throw new ArgumentException("E5088-15: transfer text required.");
            }

            var status = await TryDecodeReceive(transfertext);
            var decoded = status.DecodeResult;

            if (!decoded.CanReceive || decoded.Error != null)
            {
                throw new InvalidOperationException("E5088-16: transfer can not be received: " + (decoded.Error?.Message ?? "not decoded") + ".", decoded.Error);
            }

            accounturi = accounturi ?? status.AccountURI ??
                throw new InvalidOperationException("E5088-17: no account of scheme " + decoded.SchemeURI.Quote() + " can receive the transfer.");

            var account = await GetAccount(accounturi);

            return await account.Receive(new ReceiveParameters()
            {
                TransferMessage = transfertext.Trim().ToUTF8(),
            });
        }

        /// <summary>
        /// The account's file in the wallet folder, e.g. /@/accounts/&lt;digest of the URI&gt;.xml.
        /// </summary>
        internal string GetAccountFileName(string accounturi) =>
            AccountsPath.Concat(new[] { accounturi.ToSHA256().To20String() + ".xml" }).ToRootedPath();

        /// <summary>
        /// The opened account of a registered URI; an unknown URI is a FileNotFoundException.
        /// </summary>
        private async Task<Account> GetAccount(string accounturi)
        {
            if (string.IsNullOrWhiteSpace(accounturi))
            {
                throw new ArgumentException("E5088-18: account URI required.");
            }

            await Initialize();

            AccountEntry entry;

            lock (_syncroot)
            {
                _entries.TryGetValue(accounturi, out entry);
            }

            if (entry == null)
            {
                throw new FileNotFoundException("E5088-19: account " + accounturi.Quote() + " was not found.");
            }

            return await entry.Account;
        }

        private AccountEntry[] GetEntries()
        {
            lock (_syncroot)
            {
                return _entries.Values.ToArray();
            }
        }

        /// <summary>
        /// One entry a URI: a second open of the same account shares the first one's entry.
        /// </summary>
        private AccountEntry RegisterEntry(Scheme scheme, string accounturi, AccountOpenParameters p)
        {
            lock (_syncroot)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(ToString());
                }

                if (!_entries.TryGetValue(accounturi, out var entry))
                {
                    var accessor = new SynchronizedFileAccessor(Collections, GetAccountFileName(accounturi), LockDomain.Local);

                    entry = new AccountEntry(this, scheme, accounturi, p, accessor);
                    _entries.Add(accounturi, entry);

                    Trace(Verbose, "M5088-20: account " + accounturi.Quote() + " registered as " + entry.FileName.Quote() + ".");
                }

                return entry;
            }
        }

        /// <summary>
        /// Registers the accounts of the files in the wallet folder. Each file names its scheme,
        /// label and owner (its parameters); a file whose owner has no security context here, or
        /// that can't be read, is skipped with a warning.
        /// </summary>
        private async Task LoadRegistry()
        {
            // Until the wallet is installed there is no folder, and no account.
            var folder = Collections.GetStats(out ICollectionManagerEntry _, AccountsPath);

            IEnumerable<string> files = (folder?.IsUserVisible() ?? false)
                ? Collections.GetFiles(AccountsPath.ToRootedPath())
                : Enumerable.Empty<string>();

            foreach (var name in files.Where(n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            {
                var path = AccountsPath.Concat(new[] { name }).ToArray();

                try
                {
                    WalletAccountParameters wap;

                    using (var ms = new MemoryStream())
                    {
                        using (var s = Collections.OpenRead(path))
                        {
                            s.CopyTo(ms);
                        }

                        ms.Position = 0;

                        using (var document = new AccountXmlDocument(ms))
                        {
                            wap = document.Parameters;
                        }
                    }

                    if (wap == null)
                    {
                        Warning(true, "W5088-21: account file " + path.ToRootedPath().Quote() + " has no parameters, skipped.");
                        continue;
                    }

                    var security = GetOwnerSecurity(wap.Owner);

                    if (security == null)
                    {
                        Warning(true, "W5088-22: account file " + path.ToRootedPath().Quote() + " owner " + wap.Owner.Quote() + " unavailable, skipped.");
                        continue;
                    }

                    var scheme = await GetScheme(wap.Scheme);
                    var p = new AccountOpenParameters()
                    {
                        SchemeURI = wap.Scheme,
                        AccountLabel = wap.Label,
                        Security = security,
                    };

                    p.AccountURI = scheme.GetAccountIdentifier(p);

                    RegisterEntry(scheme, p.AccountURI, p);
                }
                catch (Exception ex)
                {
                    Warning(true, "W5088-23: account file " + path.ToRootedPath().Quote() + " not loaded: " + ex.Message, ex);
                }
            }

            Trace(Verbose, "M5088-24: wallet registry loaded, " + GetEntries().Length.ToString() + " account(s).");
        }

        private ISecurityContext GetOwnerSecurity(string owner)
        {
            var security = Collections.DefaultSecurity;

            if (owner == null || security?.UserName == owner)
            {
                return security;
            }

            return Collections.Certificates?.LookupContext(owner, false);
        }

        #endregion

        #region Schemes

        /// <summary>
        /// One scheme an URI: the test scheme is built in; any other is resolved from its manifest
        /// (SchemeResolver). A failed resolution is tried again by the next call.
        /// </summary>
        public Task<Scheme> GetScheme(string schemeuri)
        {
            if (string.IsNullOrWhiteSpace(schemeuri))
            {
                throw new ArgumentException("E5088-07: account scheme URI required.");
            }

            lock (_syncroot)
            {
                if (!_schemes.TryGetValue(schemeuri, out var task) || task.IsFaulted || task.IsCanceled)
                {
                    task = ResolveScheme(schemeuri);
                    _schemes[schemeuri] = task;
                }

                return task;
            }
        }

        private async Task<Scheme> ResolveScheme(string schemeuri)
        {
            Scheme result;

            if (schemeuri == TestScheme.DefaultSchemeURI)
            {
                result = new TestScheme();
            }
            else
            {
                result = await SchemeResolver.GetScheme(schemeuri);
            }

            result.Wallet = this;

            Trace(Verbose, "M5088-25: scheme " + schemeuri.Quote() + " resolved as [" + result + "].");

            return result;
        }

        /// <summary>
        /// The schemes already resolved, those of registered accounts first: decoding never
        /// resolves a scheme the wallet does not use.
        /// </summary>
        private async Task<IEnumerable<Scheme>> GetDecodingSchemes()
        {
            var used = GetEntries().Select(e => e.Scheme).Distinct().ToList();

            Task<Scheme>[] resolved;

            lock (_syncroot)
            {
                resolved = _schemes.Values.Where(t => t.Status == TaskStatus.RanToCompletion).ToArray();
            }

            foreach (var task in resolved)
            {
                var scheme = await task;

                if (!used.Contains(scheme))
                {
                    used.Add(scheme);
                }
            }

            return used;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            AccountEntry[] entries;

            lock (_syncroot)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                entries = _entries.Values.ToArray();
                _entries.Clear();
            }

            _acquirer.Dispose();

            foreach (var entry in entries)
            {
                if (entry.IsAccountCreated && entry.Account.Status == TaskStatus.RanToCompletion)
                {
                    entry.Account.Result.Dispose();
                }

                entry.Close();
            }
        }

        #endregion
    }
}
