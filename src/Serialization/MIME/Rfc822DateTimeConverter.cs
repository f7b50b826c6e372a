using System;
using System.Globalization;

namespace Serialization.MIME
{
    /// <summary>
    /// Formats date-time values for Internet message headers (RFC 5322 3.3), in UTC.
    /// </summary>
    public class Rfc822DateTimeConverter
    {
        /// <summary>
        /// For example "Thu, 02 Jan 2025 03:04:05 +0000".
        /// </summary>
        public string FormatDateTime(DateTime value)
        {
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
            return utc.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " +0000";
        }
    }
}
