namespace DRATAVEL.Data
{
	/// <summary>
	/// Quota operation; the member names are the element names of the voucher request XML.
	/// </summary>
	public enum QuotaAction
	{
		VoucherPush = 0,
		VoucherInquiry = 1,
		VoucherSetup = 2,
	}
}
