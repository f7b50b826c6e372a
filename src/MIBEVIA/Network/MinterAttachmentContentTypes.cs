/*
 * Constant content-type strings, all under the mibevia/ prefix, for account registration, account
 * state, coin and service membership data.
 */
namespace MIBEVIA.Network;

public static class MinterAttachmentContentTypes
{
	public const string AccountRegistrationContentType
		= "mibevia/account-registration";

	public const string AccountStateContentType
		= "mibevia/account-state";

	public const string CoinContentType
		= "mibevia/coin";

	public const string ServiceMembershipContentType
		= "mibevia/service-group";
}
