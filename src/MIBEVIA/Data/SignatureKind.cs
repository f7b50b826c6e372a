/*
 * Kinds of signature, with Unspecified zero and the three minter kinds numbered 32 to 34.
 */
namespace MIBEVIA.Data
{
    using Common;
    using MIBEVIA.Security;

    [PersistedEnumValues]
	public enum SignatureKind
	{
		Unspecified = 0,

		Account = 1,

		Validator = 16,

		MinterAccountRegistration = 32,

		MinterTransition = 33,

		MinterCoin = 34,
    }
}
