using System;

namespace DRATAVEL.Converters
{
    /// <summary>
    /// CUBE4765.
    /// </summary>
    static class DateTimeConverter
    {
        /// <summary>
        /// Normalize a time stamp: values not later than the year 2000 become the default DateTime.
        /// </summary>
        /// <param name="argument">value to normalize.</param>
        /// <returns>normalized value.</returns>
        public static System.DateTime NormalizeTimestamp(System.DateTime argument)
        {
            // Any year up to and including 2000 maps to DateTime's default value (year 1), which
            // callers can test as "no timestamp".
            return (argument.Year > 2000) ? (argument) : (new DateTime());
        }
    }
}
