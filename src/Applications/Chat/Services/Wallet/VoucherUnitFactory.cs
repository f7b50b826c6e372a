using System.Collections.Generic;
using Applications.Chat.Data.Wallet;

namespace Applications.Chat.Services.Wallet
{
	/// <summary>
	///   Provides <see cref="VoucherUnitCollection"/> instances.
	/// </summary>
	public static class VoucherUnitFactory
	{
		public static VoucherUnitCollection GetDefaultVoucherUnits()
		{
			var result = new VoucherUnitCollection();

			// For every kind of unit we want to support in
			// SyroTix wallet we have to find the respective
			// MibeVia label voucher declatation.
			result.Kinds = new List<VoucherUnitDescriptor>()
			{
				new VoucherUnitDescriptor()
				{
					Unit = "CHF",
					HeaderRID = "{CHAT.R.VoucherKind.CHF}",
				},

				new VoucherUnitDescriptor()
				{
					Unit = "EUR",
					HeaderRID = "{CHAT.R.VoucherKind.EUR}",
				},
			};

			return result;
		}
	}
}
