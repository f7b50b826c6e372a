/*
 * Kinds of network service, each non-zero value a separate power of two.
 */
namespace MIBEVIA.Data.Network;

using MIBEVIA.Security;

public enum ServiceKind
{
    unspecified = 0,

    validator = 1,

    minter = 2,

    authority = 4,

    account = 8,
}
