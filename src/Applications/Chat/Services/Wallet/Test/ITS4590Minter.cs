/*
 * A test-only internal minter for TS4590 coins that registers a test account, mints an amount for
 * it, and inquires about or consumes a coin identified by string.
 */
using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test.Data;
using System.Threading.Tasks;

namespace Applications.Chat.Services.Wallet.Test
{
    internal interface ITS4590Minter
    {
        Task RegisterAccount(TestAccount account);
        Task<TS4590MintResult> Mint(TestAccount account, VoucherAmount amount);
        Task<TS4590CoinInquiryResult> InquireCoin(TestAccount account, string coin);
        Task<TS4590CoinConsumeResult> ConsumeCoin(TestAccount account, string coin);
    }
}
