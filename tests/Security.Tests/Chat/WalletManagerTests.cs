using System;
using System.IO;
using System.Threading.Tasks;

using Applications.Chat.Data.Wallet;
using Applications.Chat.Services;
using Applications.Chat.Services.Wallet;
using Applications.Chat.Services.Wallet.Test;

using global::DORLERIA.Collections;
using global::DORLERIA.Collections.Data;
using global::DORLERIA.Security;
using global::DORLERIA.Security.Data;
using global::Security.Context;

using Xunit;

namespace Security.Tests.Chat
{
    /// <summary>
    /// The wallet manager on a workspace whose wallet folder is a directory collection, with an account of
    /// the built-in offline test scheme.
    /// </summary>
    public class WalletManagerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wallet-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The wallet's owner: the credential "erin" made in <paramref name="dir"/> (beside its accounts
        /// folder) and opened.
        /// </summary>
        internal static ISecurityContext Owner(string dir, string repositoryuri)
        {
            Directory.CreateDirectory(Path.Combine(dir, "accounts"));
            var protection = new PfxProtectionService();
            protection.CreateCredential(new CredentialParameters
            {
                Name = "erin",
                SecurityDirectory = dir,
                Password = PasswordFactory.FromPlainText("secret"),
                RepositoryURI = repositoryuri,
            });
            return protection.Load(Path.Combine(dir, "erin.pfx"), "secret");
        }

        [Fact]
        public async Task ATestSchemeAccountIsOpenedAndReportsItsStatus()
        {
            var owner = Owner(_dir, "https://127.0.0.1:4712/");

            using (var ws = new DORLERIAWorkspace())
            {
                await ws.Mount(new Uri(_dir).AbsoluteUri, new CollectionMountParameters { MountPath = "wallet" });
                var manager = new WalletManager(ws, new[] { "wallet", "accounts" });

                var opened = await manager.OpenAccount(new AccountOpenParameters
                {
                    SchemeURI = TestScheme.DefaultSchemeURI,
                    AccountLabel = "savings",
                    CreateIf = true,
                    Security = owner,
                });
                var status = await manager.GetAccountStatus(opened.AccountURI);

                Assert.Equal(AccountDisposition.Active, status.Disposition);
                Assert.Equal(TestScheme.DefaultSchemeURI, status.SchemeURI);
                Assert.Equal(owner.UserName, status.OwnerUPN);
                Assert.Equal(0m, status.Balance.ToDecimal());
                Assert.True(File.Exists(Path.Combine(_dir, "accounts", Path.GetFileName(status.FileName))));
                await Assert.ThrowsAsync<FileNotFoundException>(() => manager.GetAccountStatus("testscheme.local:nobody"));
            }
        }

        /// <summary>
        /// The sender's inquiry after the coin was received answers Consumed, and the account book keeps it: the
        /// block read after the wallet is opened again carries the disposition.
        /// </summary>
        [Fact]
        public async Task AnInquiryOfAReceivedTransferAnswersConsumedAndTheHistoryKeepsIt()
        {
            var owner = Owner(_dir, "https://127.0.0.1:4712/");
            Func<string, AccountOpenParameters> account = label => new AccountOpenParameters
            {
                SchemeURI = TestScheme.DefaultSchemeURI, AccountLabel = label, CreateIf = true, Security = owner,
            };
            TransferResult transfer;
            string sender;

            using (var ws = new DORLERIAWorkspace())
            {
                await ws.Mount(new Uri(_dir).AbsoluteUri, new CollectionMountParameters { MountPath = "wallet" });
                var manager = new WalletManager(ws, new[] { "wallet", "accounts" });
                var opened = await manager.OpenAccount(account("send"));
                sender = opened.AccountURI;
                var receiver = (await manager.OpenAccount(account("receive"))).AccountURI;
                transfer = await manager.Transfer(sender, new TransferParameters { Amount = new VoucherAmount { AmountText = "2.50", Unit = opened.VoucherKind } });
                await manager.Receive(receiver, transfer.TransferText);

                Assert.Equal(TransferDisposition.Consumed, (await manager.InquireCoin(sender, transfer.Coin)).Disposition);
            }

            using (var ws = new DORLERIAWorkspace())
            {
                await ws.Mount(new Uri(_dir).AbsoluteUri, new CollectionMountParameters { MountPath = "wallet" });
                var manager = new WalletManager(ws, new[] { "wallet", "accounts" });
                await manager.OpenAccount(account("send"));

                Assert.Equal(TransferDisposition.Consumed, (await manager.ReadBlock(sender, transfer.BlockKey)).CoinDisposition);
            }
        }
    }
}
