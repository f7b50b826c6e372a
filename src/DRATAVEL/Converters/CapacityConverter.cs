/*
 * Parses and formats two kinds of amounts: capacities with the units bs and gby, and quotas with
 * decimal byte units from b to tb. Parsing accepts a non-negative decimal number with an optional
 * unit, multiplies it by the unit factor and truncates the result to long. Formatting divides by
 * the factor again and appends a unit label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Common;
using Common.Xml;

namespace DRATAVEL.Converters
{
	public static class CapacityConverter
	{
		/// <summary>
		/// The product equals 31,536,000,000,000,000, which is the value "1 gby" parses to.
		/// </summary>
		public const long GByToBs = 365L * 24L * 60L * 60L * 1000L * 1000L * 1000L;

		private static readonly Lazy<IReadOnlyDictionary<string, long>> _quotaunits = new Lazy<IReadOnlyDictionary<string, long>>(ValidateQuotaUnits);
		private static readonly Lazy<Regex> _quotaunitrx = new Lazy<Regex>(ValidateQuotaUnitRx);
		/// <summary>
		/// Field initializers run in textual order, so QuotaUnits is assigned before QuotaUnitRx,
		/// whose builder reads it. Swapping these two lines would make regex construction fail
		/// during type initialization.
		/// </summary>
		public static IReadOnlyDictionary<string, long> QuotaUnits = _quotaunits.Value;
		private static readonly Regex QuotaUnitRx = _quotaunitrx.Value;

		private static IReadOnlyDictionary<string, long> ValidateQuotaUnits()
		{
			Dictionary<string, long> dict = new Dictionary<string, long>();
			dict.Add("b", 1);
			dict.Add("kb", 1000);
			dict.Add("mb", 1000000);
			dict.Add("gb", 1000000000);
			dict.Add("tb", 1000000000000);
			return dict;
		}


		private static Regex ValidateQuotaUnitRx()
		{
			string list = string.Join("|", QuotaUnits.Keys);
			// The dictionary keys form the unit alternation, so "5kb" and "5 KB" both match with
			// number 5 and unit kb.
			string rxt = @"^(?<number>\d+(\.\d*)?)(\s*(?<unit>(" + list + @")))?$";
			return new Regex(rxt, RegexOptions.IgnoreCase);
		}

		public static long ParseCapacity(string argument)
		{
			long capacity;
			// For example, "2 gby" gives 63,072,000,000,000,000, while "1.5" and "1.5 bs" both
			// give 1 because the cast truncates. Above about 292 GBy the result exceeds long, and
			// the decimal-to-long cast throws OverflowException.
			Match m = Regex.Match(argument, @"^(?<number>\d+(\.\d*)?)(\s*(?<unit>(bs|gby)))?$", RegexOptions.IgnoreCase);
			if (m.Success)
			{
				decimal number = decimal.Parse(m.Groups["number"].Value);
				if (m.Groups["unit"].Success)
				{
					switch(m.Groups["unit"].Value.ToLower())
                    {
						case "bs":
							break;
						case "gby":
							number *= GByToBs;
							break;
						default:
							throw new ArgumentException("E4959-16: capacity unit not accepted.");
                    }
				}
				capacity = (long)number;
			}
			else throw new ArgumentException("E4959-14: capacity argument was not accepted.");
			return capacity;
		}

		public static long ParseQuota(string argument)
		{
			long quota;
			Match m = QuotaUnitRx.Match(argument);
			if (m.Success)
			{
				decimal number = decimal.Parse(m.Groups["number"].Value);
				if (m.Groups["unit"].Success)
				{
					// For example, "2.5 gb" gives 2,500,000,000. The lowercased unit is one of the
					// keys that the regex admitted.
					number *= QuotaUnits[m.Groups["unit"].Value.ToLower()];
				}
				quota = (long)number;
			}
			else throw new ArgumentException("E4960-06: quota argument " + argument.Quote() + " was not accepted.");
			return quota;
		}


		public static string FormatCapacity(long argument) => FormatCapacity((decimal)argument);
		public static string FormatCapacity(decimal argument)
		{
			// Rounds to nine decimals, so amounts below about 15,768,000 print as "0 GBy". The GBy
			// label parses back through ParseCapacity.
			string s = (argument / GByToBs).ToString("0.#########") + " GBy";
			return s;
		}
		public static string FormatQuota(long argument)
		{
			string s;
			decimal reargument = argument;
			// Picks the largest unit below the value and rounds to three decimals: 999 gives "999
			// B" and 1234567 gives "1.235 MB". TB is never used, so 2,000,000,000,000 gives "2000
			// GB", and every negative value prints in B.
			if (reargument < 1000) s = reargument.ToString("0") + " B";
			else if (reargument < 1000000) s = (reargument / 1000).ToString("0.###") + " kB";
			else if (reargument < 1000000000) s = (reargument / 1000000).ToString("0.###") + " MB";
			else s = (reargument / 1000000000).ToString("0.###") + " GB";
			return s;
		}
	}
}
