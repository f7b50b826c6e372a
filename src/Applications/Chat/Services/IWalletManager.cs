/*
 * A disposable wallet service with an Initialize step, opening an account from parameters,
 * exporting an account by URI to a stream, writing a history element and trying to decode a
 * received argument.
 */
using Applications.Chat.Data;
using Applications.Chat.Data.Wallet;
using Applications.Chat.Data.Wallet.Abstract;
using System;
using System.Threading.Tasks;

namespace Applications.Chat.Services
{
    public interface IWalletManager : IDisposable
    {
        Task Initialize();
        Task ExportAccount(string accounturi, System.IO.Stream destination);
        Task<AccountInfo> OpenAccount(AccountOpenParameters parameters);
        Task<WalletCaptureResult> WriteHistory(string accounturi, WalletElement argument);
        Task<ReceiveStatus> TryDecodeReceive(object argument);
    }
}
