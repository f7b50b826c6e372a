/*
 * Reports a voucher's capacity and quota limits.
 */
namespace DRATAVEL.Data
{
	public class VoucherStatus
	{
		public long CapacityLimit;
		public long QuotaLimit;

		public VoucherStatus() { }
	}
}
