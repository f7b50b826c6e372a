/*
 * Extension methods that convert between decimals and the text form of VoucherAmount. FromDecimal
 * uses the invariant "N" format, which adds thousands separators and rounds to two decimals.
 * ToDecimal parses that form back, and Multiply goes through both conversions, so its result is
 * rounded to two decimals as well.
 */
using System;
using Applications.Chat.Data.Wallet;
using Common;

namespace Applications.Chat.Services.Wallet
{
	public static class VoucherAmountOperations
	{
		public static VoucherAmount FromDecimal(this decimal argument, string unit = null)
		{
			var result = new VoucherAmount();

			// For example, 1234.5m becomes "1,234.50", and a negative value gets a leading minus.
			result.AmountText = argument.ToString("N", System.Globalization.CultureInfo.InvariantCulture);
			result.Unit = unit;

			return result;
		}

		public static decimal ToDecimal(this VoucherAmount argument)
		{
			if (string.IsNullOrWhiteSpace(argument.AmountText))
			{
				throw new System.ArgumentException("E4598-18: amount argument required.");
			}

			decimal result;

			// Thousands separators and a leading sign are accepted so that "N" output round-trips.
			// Exponents, currency symbols and surrounding whitespace are rejected.
			if (false ==
				decimal.TryParse(
					argument.AmountText,
					System.Globalization.NumberStyles.AllowLeadingSign |
						System.Globalization.NumberStyles.AllowDecimalPoint |
						System.Globalization.NumberStyles.AllowThousands,
					System.Globalization.CultureInfo.InvariantCulture,
					out result
				)
			)
			{
				throw new ArgumentException("E4594-08: amount malformed.");
			}

			return result;
		}

		public static VoucherAmount Multiply(this VoucherAmount argument, decimal factor)
		{
			var result = argument.ToDecimal();

			// For example, "10.00" with factor 0.125 gives 1.25 and the text "1.25"; with factor
			// 1/3 the text is "3.33".
			result *= factor;

			var va = VoucherAmountOperations.FromDecimal(result, argument.Unit);

			return va;
		}

		/// <summary>
		/// Returns false and logs a warning, instead of throwing, when the amount text is missing
		/// or malformed or the unit is blank.
		/// </summary>
		public static bool Validate(this VoucherAmount argument)
		{
			bool result = false;

			try
			{
				var amount = argument.ToDecimal();

				if (string.IsNullOrWhiteSpace(argument.Unit))
				{
					throw new ArgumentException("E4602-13: amount unit required.");
				}

				result = true;
			}
			catch (Exception ex)
			{
				Common.Log.CreateWarning()
					.WithHeader("E4602-12: amount validation failed: " + ex.Message)
					.WithExceptionData(ex)
					.Submit()
					;
			}

			return result;
		}
	}
}
