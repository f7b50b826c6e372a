using System;
using System.Globalization;
using System.Text;

namespace Common {
    /// <summary>
    /// Text forms of UTC times that read back to the same tick.
    /// <list type="bullet">
    /// <item>Base36: the tick count in digits 0-9a-z (lowercase; decoding ignores case).
    /// Times of one width sort as text in time order; every time after the year
    /// 418 is 12 characters long.</item>
    /// <item>U10: Unix time, the seconds since 1970-01-01 in decimal (10 digits for today's
    /// times), with the remaining ticks as up to 7 fraction digits, e.g. "1702468800.25".</item>
    /// </list>
    /// Local times are converted to UTC first; unspecified ones are taken as UTC. Decoded times
    /// are UTC.
    /// </summary>
    public static class DateTimeEncoding {
        #region Base36

        public static string EncodeBase36(this DateTime t) {
            var ticks = (ulong)ToUtc(t).Ticks;
            if (0 == ticks) {
                return "0";
            }
            var s = new StringBuilder();
            while (0 < ticks) {
                s.Insert(0, Base36Digits[(int)(ticks % 36)]);
                ticks /= 36;
            }
            return s.ToString();
        }

        /// <summary>Throws FormatException for text that is no base-36 time.</summary>
        public static DateTime DecodeBase36(string s) {
            if (null == s) { throw new ArgumentNullException(nameof(s)); }
            if (!TryDecodeBase36(s, out var result)) {
                throw new FormatException("E2323-11: base-36 time " + s + " was malformed.");
            }
            return result;
        }

        /// <summary>False for null, empty or malformed text and for counts beyond DateTime's range.</summary>
        public static bool TryDecodeBase36(string s, out DateTime result) {
            result = default(DateTime);
            if (string.IsNullOrEmpty(s)) {
                return false;
            }
            long ticks = 0;
            foreach (var c in s) {
                var v = Base36Digits.IndexOf(char.ToLowerInvariant(c));
                if (0 > v || ticks > (DateTime.MaxValue.Ticks - v) / 36) {
                    return false;
                }
                ticks = ticks * 36 + v;
            }
            result = new DateTime(ticks, DateTimeKind.Utc);
            return true;
        }

        #endregion

        #region U10

        public static string EncodeU10(DateTime t) {
            var ticks = ToUtc(t).Ticks - UnixEpochTicks;
            var seconds = ticks / TimeSpan.TicksPerSecond;
            var fraction = ticks % TimeSpan.TicksPerSecond;
            if (fraction < 0) {
                seconds -= 1;
                fraction += TimeSpan.TicksPerSecond;
            }
            var result = seconds.ToString(CultureInfo.InvariantCulture);
            if (0 != fraction) {
                result += "." + fraction.ToString("D7", CultureInfo.InvariantCulture).TrimEnd('0');
            }
            return result;
        }

        /// <summary>False for null or malformed text; result is then default.</summary>
        public static bool TryDecodeU10(string s, out DateTime result) {
            result = default(DateTime);
            if (string.IsNullOrEmpty(s)) {
                return false;
            }
            var dot = s.IndexOf('.');
            var sseconds = 0 > dot ? s : s.Substring(0, dot);
            var sfraction = 0 > dot ? "" : s.Substring(dot + 1);
            if (!long.TryParse(sseconds, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var seconds)
                || sfraction.Length > 7 || (0 <= dot && 0 == sfraction.Length) || !IsDigits(sfraction)
                || Math.Abs(seconds) > (DateTime.MaxValue.Ticks / TimeSpan.TicksPerSecond)) {
                return false;
            }
            var ticks = UnixEpochTicks + seconds * TimeSpan.TicksPerSecond
                + (0 == sfraction.Length ? 0 : long.Parse(sfraction.PadRight(7, '0'), CultureInfo.InvariantCulture));
            if (ticks < 0 || ticks > DateTime.MaxValue.Ticks) {
                return false;
            }
            result = new DateTime(ticks, DateTimeKind.Utc);
            return true;
        }

        #endregion

        /// <summary>
        /// Reads a time in any of the forms: U10 (a fraction, or at most 11 digits and a sign),
        /// Base36, or an ISO 8601 text. Null, blank or unreadable text gives null.
        /// </summary>
        public static DateTime? DecodeDetect(string s) {
            if (string.IsNullOrWhiteSpace(s)) {
                return null;
            }
            s = s.Trim();
            var dot = s.IndexOf('.');
            var integral = 0 > dot ? s : s.Substring(0, dot);
            DateTime result;
            if ((0 <= dot || integral.TrimStart('-').Length <= 11) && TryDecodeU10(s, out result)) {
                return result;
            }
            if (TryDecodeBase36(s, out result)) {
                return result;
            }
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result)) {
                return DateTime.SpecifyKind(result, DateTimeKind.Utc);
            }
            return null;
        }

        #region Private members

        private const string Base36Digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        private static readonly long UnixEpochTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

        private static DateTime ToUtc(DateTime t) => DateTimeKind.Local == t.Kind ? t.ToUniversalTime() : t;

        private static bool IsDigits(string s) {
            foreach (var c in s) {
                if (c < '0' || c > '9') return false;
            }
            return true;
        }

        #endregion
    }
}
