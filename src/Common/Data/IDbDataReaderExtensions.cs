using System;
using System.Data;
using System.Globalization;
using System.IO;

namespace Common.Data
{
    /// <summary>
    /// Column readers by index. A NULL string or binary reads as null; a NULL number or time
    /// throws unless allowzero is set, in which case it reads as zero (or the given default).
    /// </summary>
    public static class IDbDataReaderExtensions
    {
        public static string ReadString(this IDataRecord reader, int index)
        {
            var value = reader.GetValue(index);
            return value is DBNull ? null : value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// As ReadString, but a NULL throws unless allowNull is set.
        /// </summary>
        public static string ReadString(this IDataRecord reader, int index, bool allowNull)
        {
            var value = ReadValue(reader, index, allowNull);
            return value == null ? null : value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int ReadInt32(this IDataRecord reader, int index, bool allowzero = false, int defaultvalue = 0)
        {
            var value = ReadValue(reader, index, allowzero);
            return value == null ? defaultvalue : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static long ReadInt64(this IDataRecord reader, int index, bool allowzero = false, long defaultvalue = 0)
        {
            var value = ReadValue(reader, index, allowzero);
            return value == null ? defaultvalue : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Times are stored as UTC, so the result is marked as UTC.
        /// </summary>
        public static DateTime ReadDateTime(this IDataRecord reader, int index, bool allowzero = false)
        {
            var value = ReadValue(reader, index, allowzero);
            return value == null ? default(DateTime) : DateTime.SpecifyKind(Convert.ToDateTime(value, CultureInfo.InvariantCulture), DateTimeKind.Utc);
        }

        public static byte[] ReadBinary(this IDataRecord reader, int index, bool allownull = true)
        {
            return (byte[])ReadValue(reader, index, allownull);
        }

        /// <summary>
        /// The column's bytes as a readable memory stream, or null for NULL.
        /// </summary>
        public static Stream ReadStream(this IDataRecord reader, int index)
        {
            var content = ReadBinary(reader, index);
            return content == null ? null : new MemoryStream(content, false);
        }

        private static object ReadValue(IDataRecord reader, int index, bool allownull)
        {
            var value = reader.GetValue(index);
            if (value is DBNull)
            {
                if (!allownull)
                    throw new InvalidCastException($"E2291-01: database column {index} [{reader.GetName(index)}] was NULL.");
                value = null;
            }
            return value;
        }
    }
}
