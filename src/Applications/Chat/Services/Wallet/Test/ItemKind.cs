/*
 * Test item kinds numbered explicitly from 1, so zero, the default, matches no member.
 */
namespace Applications.Chat.Services.Wallet.Test
{
    internal enum ItemKind
    {
        Manifest = 1,
        Receive = 2,
        Transfer = 3
    }
}
