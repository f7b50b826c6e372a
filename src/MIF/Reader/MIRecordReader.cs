using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Exceptions;
using MIF.Serialization;

namespace MIF.Reader;

/// <summary>
/// Reads record values: from a typed record object through its column's accessor, and from a
/// frame in the layout <see cref="Writers.MIRecordWriter"/> writes.
/// </summary>
public static class MIRecordReader
{
    /// <summary>
    /// Reads the column's value from a record of the given type. A column without an accessor,
    /// as in an untyped copy, is looked up by name among the type's data members.
    /// </summary>
    public static object ReadFieldValue(Type type, MIColumn column, object record)
    {
        var member = column.Accessor as FieldOrPropertyMember
                     ?? type.GetDataMembers().FirstOrDefault(m => m.Name == column.Name)
                     ?? throw new ArgumentException(
                         $"E4096-31: MI column [{column.Name}] was not found in type [{type}].");

        return member.GetValue(record);
    }

    /// <summary>
    /// Reads one record: the bitmap of values present, then those values in column order.
    /// </summary>
    public static MIRecord ReadRecord(MIReader reader, MIRecordDescriptor descriptor)
    {
        List<MIColumn> columns = descriptor.Fields ?? new List<MIColumn>();
        MIBitmap bitmap = reader.ReadBitmap();
        var fields = new List<object>(columns.Count);

        for (int i = 0; i < columns.Count; i++)
        {
            fields.Add(bitmap[i] ? ReadValue(reader, columns[i].DataType) : null);
        }

        return new MIRecord(fields);
    }

    /// <summary>
    /// String lists read back as List&lt;string&gt;, exceptions as their MIErrorInfo tree.
    /// </summary>
    public static object ReadValue(MIReader reader, MIDataType type)
    {
        switch (type)
        {
            case MIDataType.MI_INT32:
                return reader.ReadInt32();

            case MIDataType.MI_INT64:
                return reader.ReadInt64();

            case MIDataType.MI_DATETIME:
                return DateTime.FromBinary(reader.ReadInt64());

            case MIDataType.MI_BOOLEAN:
                return reader.ReadBoolean();

            case MIDataType.MI_DOUBLE:
                return reader.ReadDouble();

            case MIDataType.MI_TIMESPAN:
                return TimeSpan.FromTicks(reader.ReadInt64());

            case MIDataType.MI_STRING:
                return reader.ReadString();

            case MIDataType.MI_BINARY:
                int count = reader.ReadInt32();
                byte[] bytes = reader.ReadBytes(count);

                if (bytes.Length != count)
                {
                    throw new MIFrameSerializationException(
                        $"E4096-32: MI binary value ended after {bytes.Length} of {count} byte(s).");
                }

                return bytes;

            case MIDataType.MI_STRING_LIST:
                return reader.ReadStringList();

            case MIDataType.MI_EXCEPTION:
                return ReadErrorInfo(reader);

            default:
                throw new MIFrameSerializationException($"E4096-33: MI data-type [{type}] was not supported.");
        }
    }

    public static MIErrorInfo ReadErrorInfo(MIReader reader)
    {
        MIBitmap bitmap = reader.ReadBitmap();

        return new MIErrorInfo
        {
            Message = bitmap[0] ? reader.ReadString() : null,
            TypeName = bitmap[1] ? reader.ReadString() : null,
            StackTrace = bitmap[2] ? reader.ReadString() : null,
            InnerErrors = bitmap[3] ? reader.ReadList(ReadErrorInfo) : null
        };
    }
}
