/*
 * Holds a fixed tweak value, computed once from a constant string via ToSHA256.
 */
namespace Security.ECAP;

using Common;
using Security;

internal static class ECAProtocolSettings
{
    public static readonly byte[] AuthenticationProtectionTweak = "quasadex:ECAP:1733".ToSHA256();
}
