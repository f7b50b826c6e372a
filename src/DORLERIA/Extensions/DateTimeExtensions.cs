/*
 * Extension methods that format a DateTime, or a nullable one, as a U10 string through the shared
 * DateTimeEncoding helper.
 */
using System;

using Common;

namespace DORLERIA.Extensions
{
    public static class DateTimeExtensions
    {           
        /// <summary>
        /// convert to a U10 encoded string
        /// </summary>
        public static string Encode( this DateTime t )
        {
            return DateTimeEncoding.EncodeU10( t );
        }

        public static string Encode( this DateTime? t )
        {
            // A missing value prints as the literal "(null)" instead of being passed to the
            // encoder.
            return t == null ? "(null)" : t.Value.Encode();
        }

    }
}
