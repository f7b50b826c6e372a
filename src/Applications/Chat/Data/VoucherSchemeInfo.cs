/*
 * Pairs a voucher scheme's URI with its SchemeRID string.
 */
namespace Applications.Chat.Data
{
	public class VoucherSchemeInfo
	{
		public string SchemeURI;

		public string SchemeRID;
	}
}
