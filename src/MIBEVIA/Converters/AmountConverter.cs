/*
 * Converts voucher amounts between text, exact fractions and display strings, hashes and clones
 * amount lists, and feeds ledger records into a balance accumulator. Parse reads a unit and a
 * decimal number and hands the value to DoubleToRational, which scales it by a maximum
 * denominator, cancels shared prime factors and finishes with GCD. The display methods go the
 * other way, dividing numerator by denominator as doubles. AddRecord picks a sign from the record
 * type, and WithRecords repeats it over a sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Common;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Serialization;
using MIBEVIA.Services;

namespace MIBEVIA.Converters
{
    public static class AmountConverter
    {
        /// <summary>
        /// The digest is taken over the outer bytes of one serializer encoding of the whole list,
        /// not over each amount separately.
        /// </summary>
        public static byte[] ComputeDigestOfAmounts(this IEnumerable<MIBEVIA.Data.Amount> bamounts)
        {
            return VxDerSerializer.EncodeAmounts(bamounts).GetOuterBytes().ToSHA256();
        }

        /// <summary>
        /// The copies are collected into a list, so enumerating the result again does not re-run
        /// the clone, and later edits to the source amounts do not reach the copies.
        /// </summary>
        public static IEnumerable<MIBEVIA.Data.Amount> Clone(this IEnumerable<MIBEVIA.Data.Amount> argument)
        {
            return argument.Select(Clone).ToList();
        }

        /// <summary>
        /// The three fields are copied into a new amount; the unit string is shared, and strings
        /// cannot be changed in place.
        /// </summary>
        public static MIBEVIA.Data.Amount Clone(this MIBEVIA.Data.Amount amount)
        {
            return new MIBEVIA.Data.Amount
            {
                Unit = amount.Unit,
                Numerator = amount.Numerator,
                Denominator = amount.Denominator,
            };
        }

        /// <summary>
        /// A null record sequence adds nothing, and the same accumulator is returned so calls can
        /// be chained.
        /// </summary>
        public static BalanceAccumulator WithRecords(this BalanceAccumulator ba, IEnumerable<Record> records)
        {
            if (records != null)
            {
                foreach (Record r in records)
                {
                    ba.AddRecord(r);
                }
            }
            return ba;
        }

        /// <summary>
        /// Transfers add their vouchers with sign -1 and receives with +1. Any other record leaves
        /// vouchers null and adds nothing, so the zero operation is never passed on; a financial
        /// record with null Vouchers is skipped as well.
        /// </summary>
        public static void AddRecord(this BalanceAccumulator ba, Record record)
        {
            int operation;
            IEnumerable<MIBEVIA.Data.Amount> vouchers = null;
            switch (record)
            {
                case TransferRecord tr:
                    operation = -1;
                    vouchers = tr.Vouchers;
                    break;
                case ReceiveRecord rr:
                    operation = 1;
                    vouchers = rr.Vouchers;
                    break;
                default:
                    operation = 0;
                    break;
            }
            if (vouchers != null)
            {
                ba.AddRange(vouchers, operation);
            }
        }

        /// <summary>
        /// Prime factors that DoubleToRational tries to cancel from the scale and the numerator
        /// before its GCD step.
        /// </summary>
        private static int[] _primes = { 2, 3, 5, 7, 11, 13 };

        /// <summary>
        /// The space joins the parts into the unit, whitespace, number form that Parse expects.
        /// </summary>
        public static MIBEVIA.Data.Amount ParseWithUnit(string unit, string number)
        {
            return Parse(unit + " " + number);
        }

        public static MIBEVIA.Data.Amount Parse(string argument)
        {
            // The pattern is unanchored, so the first unit followed by a number anywhere in the
            // text is taken and the rest is ignored; no sign is accepted, so parsed amounts are
            // never negative.
            Match m = Regex.Match(argument, @"(?<unit>\w+)\s+(?<value>\d+(?:\.\d+)?)");
            if (!m.Success)
            {
                throw new ArgumentException("E5065-41: amount argument " + argument.Quote() + " was not accepted.");
            }
            // The invariant culture keeps the period as the decimal separator whatever the
            // machine's locale.
            decimal value = decimal.Parse(m.Groups["value"].Value, CultureInfo.InvariantCulture);
            MIBEVIA.Data.Amount amount = new MIBEVIA.Data.Amount();
            amount.Unit = m.Groups["unit"].Value;
            (amount.Numerator, amount.Denominator) = DoubleToRational(value);
            return amount;
        }

        // Euclidean GCD algorithm.
        public static long GCD(long a, long b)
        {
            // A zero input returns the absolute value of the other one, so GCD(0, 0) is 0.
            if (a == 0)
                return Math.Abs(b);
            else if (b == 0)
                return Math.Abs(a);
            a = Math.Abs(a);
            b = Math.Abs(b);
            // Example: for GCD(15625, 1250), 15625 % 1250 = 625, then 1250 % 625 = 0, giving 625.
            while (b != 0)
            {
                var temp = b;
                b = a % b;
                a = temp;
            }
            return a;
        }

        public static (long, long) DoubleToRational(decimal argument, int maxd = 10000)
        {
            long numerator, denominator;
            int c, prime;
            // Scaling by maxd turns a value with at most four decimals (for 10000) into a whole
            // number. A remaining fraction means the value needs a finer denominator, and it is
            // rejected.
            decimal argumentA = argument * maxd;
            decimal argumentB = argumentA - Math.Floor(argumentA);
            if (decimal.Zero != argumentB)
            {
                throw new ArgumentException("E5065-43: amount fraction denominator excess.");
            }
            // The decimal-to-long cast throws OverflowException when the scaled value is outside
            // the long range.
            numerator = (long)argumentA;
            denominator = maxd;
            c = 0;

            // The index advances only when the current prime no longer divides maxd, so a prime is
            // retried until it is used up. The loop stops once the numerator lacks a factor that
            // maxd still has. Example for 12.5: 125000/10000 halves three times to 15625/1250,
            // then 15625 is odd and the loop breaks.
            while (0 < maxd && c < _primes.Length)
            {
                prime = _primes[c];
                if (maxd % prime == 0)
                {
                    maxd = maxd / prime;
                    if (numerator % prime == 0)
                    {
                        numerator = numerator / prime;
                        denominator = denominator / prime;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    c += 1;
                }
            }

            // Reuduce the output amount to the smallest nominals possible.
            long gcd = GCD(numerator, denominator);
            numerator /= gcd;
            denominator /= gcd;

            return (numerator, denominator);
        }

        /// <summary>
        /// The value is formatted through double with four decimals and the current culture's
        /// separator, whereas Parse reads the invariant form.
        /// </summary>
        public static string ToAmountNumber(this MIBEVIA.Data.Amount amount) =>
            ((double)amount.Numerator / (double)amount.Denominator).ToString("0.0000");

        public static string ToAmountString(this MIBEVIA.Data.Amount amount) =>
            amount.Unit + " " + ((double)amount.Numerator / (double)amount.Denominator).ToString("0.0000");

        /// <summary>
        /// Format 1 right-aligns each number in 16 characters before its unit, for column output.
        /// Any other value gives "unit number" for each voucher.
        /// </summary>
        public static string ToAmountString(this IEnumerable<MIBEVIA.Data.Amount> vouchers, int format = 0)
        {
            switch (format)
            {
                case 1:
                    return vouchers.Select(a => $"{ToAmountNumber(a),16} {a.Unit}").ToSeparatorList();
                case 0:
                default:
                    return vouchers.Select(a => ToAmountString(a)).ToSeparatorList();
            }
        }
    }
}
