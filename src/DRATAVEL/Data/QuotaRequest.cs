/*
 * Carries a quota action for an affected user, with the requested quota and capacity, a voucher
 * code and a user-name restriction.
 */
using System;

namespace DRATAVEL.Data
{
	public class QuotaRequest
	{
		public QuotaAction Action;
		public string AffectedUserName;
		public long QuotaRequested;
		public long CapacityRequested;
		public string VoucherCode;
		public string UserNameRestriction;

		public QuotaRequest()
		{ }
	}
}
