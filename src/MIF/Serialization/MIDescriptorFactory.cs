/*
 * Builds and caches a column descriptor for each record type by reflecting over its writable data
 * members. Each member's CLR type is mapped to an MIDataType, and display details come from
 * attributes on the member. Descriptors are built once per type under a lock and reused afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common;
using MIF.Data.Attributes;
using MIF.Data.RecordSets;

namespace MIF.Serialization;

public class MIDescriptorFactory
{
    private readonly Dictionary<Type, MIRecordDescriptor> _cache;

    public static MIDescriptorFactory Instance => _instance.Value;

    public MIDescriptorFactory()
    {
        _cache = new Dictionary<Type, MIRecordDescriptor>();
    }

    /// <summary>
    /// Building happens inside the lock, so concurrent first requests for the same type build and
    /// add its descriptor only once.
    /// </summary>
    public MIRecordDescriptor GetDescriptor(Type type)
    {
        MIRecordDescriptor descriptor;

        lock (_cache)
        {
            if (!_cache.TryGetValue(type, out descriptor))
            {
                descriptor = BuildRecordDescriptor(type);

                _cache.Add(type, descriptor);
            }
        }

        return descriptor;
    }

    private static readonly Lazy<MIDescriptorFactory> _instance = new(() => new MIDescriptorFactory());

    private MIRecordDescriptor BuildRecordDescriptor(Type type)
    {
        var descriptor = new MIRecordDescriptor();

        descriptor.RecordType = type;

        // Members flagged IsReadOnly are skipped, so only writable members become columns.
        descriptor.Fields = type.GetDataMembers()
                    .Where(e => !e.IsReadOnly)
                    .Select(ConvertColumn).ToList();

        return descriptor;
    }

    private MIColumn ConvertColumn(FieldOrPropertyMember member)
    {
        var column = new MIColumn();
        
        column.Name = member.Name;
        
        column.Accessor = member;

        // A member of an unmapped type, for example a float or an enum, fails the whole descriptor
        // build with NotSupportedException.
        if (!ConvertDataType(member.Type, out column.DataType))
        {
            throw new NotSupportedException($"E4096-05: MI data-type [{member.Type}] member [{member.DeclaringType.FullName}.{member.Name}] was not supported.");
        }

        var cda = member.Info.GetCustomAttribute<ColumnDescriptorAttribute>();

        // When ColumnDescriptorAttribute is present it supplies every display setting, and the
        // separate cell-template and hidden attributes on the same member are not read.
        if (cda != null)
        {
            column.CellTemplate = cda.CellTemplate;
            // Columns are hidden only when the descriptor attribute says they are not visible by
            // default.
            column.Flags |= cda.IsVisibleByDefault ? 0 : MIColumnFlags.Hidden;
            column.TextAlign = cda.TextAlign;
            column.LabelRID = cda.Label;
            column.Width = cda.Width;
        }

        else
        {
            column.CellTemplate = ExtractCellTemplate(member);
            column.Flags |= member.Info.GetCustomAttribute<MIColumnHiddenAttribute>() != null ? MIColumnFlags.Hidden : 0;
        }

        return column;
    }

    private string ExtractCellTemplate(FieldOrPropertyMember member)
    {
        var cta = member.Info.GetCustomAttribute<MICellTemplateAttribute>();

        return cta?.TemplateKey;
    }

    private bool ConvertDataType(Type type, out MIDataType result)
    {
        result = MIDataType.Unspecified;

        // Only the six listed value types map; any other struct leaves the result Unspecified, so
        // the method returns false.
        if (type.IsValueType)
        {
            if (type == typeof(int)) result = MIDataType.MI_INT32;
            else
                if (type == typeof(long)) result = MIDataType.MI_INT64;
                else
                    if (type == typeof(DateTime)) result = MIDataType.MI_DATETIME;
                    else
                        if (type == typeof(bool)) result = MIDataType.MI_BOOLEAN;
                        else
                            if (type == typeof(double)) result = MIDataType.MI_DOUBLE;
                            else
                                if (type == typeof(TimeSpan)) result = MIDataType.MI_TIMESPAN;
        }
        else if (type == typeof(string))
        {
            result = MIDataType.MI_STRING;
        }
        else if (type == typeof(byte[]))
        {
            result = MIDataType.MI_BINARY;
        }
        else if (typeof(IEnumerable<string>).IsAssignableFrom(type))
        {
            result = MIDataType.MI_STRING_LIST;
        }
        else if (typeof(Exception).IsAssignableFrom(type))
        {
            result = MIDataType.MI_EXCEPTION;
        }

        return result != MIDataType.Unspecified;
    }
}
