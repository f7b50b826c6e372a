using System;
using System.Collections.Generic;
using System.Linq;
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Exceptions;
using MIF.Serialization;

namespace MIF.Writers;

/// <summary>
/// Writes untyped records and their values in the layout <see cref="Reader.MIRecordReader"/> reads.
/// </summary>
public static class MIRecordWriter
{
    /// <summary>
    /// Writes a bitmap of the values that are not null, then those values in column order; a
    /// null value takes no bytes.
    /// </summary>
    public static void WriteRecord(MIWriter writer, MIRecordDescriptor descriptor, MIRecord record)
    {
        List<object> fields = record.Fields ?? new List<object>();
        List<MIColumn> columns = descriptor.Fields ?? new List<MIColumn>();

        if (fields.Count != columns.Count)
        {
            throw new MIFrameSerializationException(
                $"E4096-21: MI record holds {fields.Count} value(s) for {columns.Count} column(s).");
        }

        var bitmap = new MIBitmap();

        for (int i = 0; i < fields.Count; i++)
        {
            bitmap[i] = fields[i] != null;
        }

        writer.WriteBitmap(bitmap);

        for (int i = 0; i < fields.Count; i++)
        {
            if (fields[i] != null)
            {
                WriteValue(writer, columns[i].DataType, fields[i]);
            }
        }
    }

    /// <summary>
    /// A value that does not fit its data type throws InvalidCastException.
    /// </summary>
    public static void WriteValue(MIWriter writer, MIDataType type, object value)
    {
        switch (type)
        {
            case MIDataType.MI_INT32:
                writer.Write((int)value);
                break;

            case MIDataType.MI_INT64:
                writer.Write((long)value);
                break;

            case MIDataType.MI_DATETIME:
                // ToBinary keeps the kind, so a UTC time reads back as UTC.
                writer.Write(((DateTime)value).ToBinary());
                break;

            case MIDataType.MI_BOOLEAN:
                writer.Write((bool)value);
                break;

            case MIDataType.MI_DOUBLE:
                writer.Write((double)value);
                break;

            case MIDataType.MI_TIMESPAN:
                writer.Write(((TimeSpan)value).Ticks);
                break;

            case MIDataType.MI_STRING:
                writer.Write((string)value);
                break;

            case MIDataType.MI_BINARY:
                var bytes = (byte[])value;
                writer.Write(bytes.Length);
                writer.Write(bytes);
                break;

            case MIDataType.MI_STRING_LIST:
                writer.WriteStringList(((IEnumerable<string>)value).ToList());
                break;

            case MIDataType.MI_EXCEPTION:
                // An exception goes out as its error-info tree; a value read back from a frame is
                // already one.
                WriteErrorInfo(writer, value as MIErrorInfo ?? MIErrorConverter.GetErrorInfo((Exception)value));
                break;

            default:
                throw new MIFrameSerializationException($"E4096-22: MI data-type [{type}] was not supported.");
        }
    }

    public static void WriteErrorInfo(MIWriter writer, MIErrorInfo info)
    {
        var bitmap = new MIBitmap
        {
            [0] = info.Message != null,
            [1] = info.TypeName != null,
            [2] = info.StackTrace != null,
            [3] = info.InnerErrors != null
        };

        writer.WriteBitmap(bitmap);

        if (info.Message != null) writer.Write(info.Message);
        if (info.TypeName != null) writer.Write(info.TypeName);
        if (info.StackTrace != null) writer.Write(info.StackTrace);
        if (info.InnerErrors != null) writer.WriteList(info.InnerErrors, WriteErrorInfo);
    }
}
