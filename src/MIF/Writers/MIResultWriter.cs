using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Exceptions;
using MIF.Serialization;

namespace MIF.Writers;

/// <summary>
/// Writes a result with its record sets and nested results in the layout
/// <see cref="Reader.MIResultReader"/> reads. Each object starts with a bitmap of its members
/// that are not null; null members take no further bytes.
/// </summary>
public static class MIResultWriter
{
    public static void WriteResult(MIWriter writer, MIResult result)
    {
        var bitmap = new MIBitmap
        {
            [0] = result.ContainerPath != null,
            [1] = result.ErrorMessage != null,
            [2] = result.Origin != null,
            [3] = result.RecordSets != null,
            [4] = result.Results != null
        };

        writer.WriteBitmap(bitmap);

        if (result.ContainerPath != null) writer.Write(result.ContainerPath);
        if (result.ErrorMessage != null) writer.Write(result.ErrorMessage);
        if (result.Origin != null) writer.Write(result.Origin);
        if (result.RecordSets != null) writer.WriteList(result.RecordSets, WriteRecordSet);
        if (result.Results != null) writer.WriteList(result.Results, WriteResult);
    }

    /// <summary>
    /// A typed set is written as rows of plain values: the reading side knows no record types,
    /// so it reads every set back untyped.
    /// </summary>
    public static void WriteRecordSet(MIWriter writer, MIRecordSet recordset)
    {
        MIRecordSet rs = recordset.IsTyped ? MIRecordSetConverter.MakeUnTyped(recordset) : recordset;

        var bitmap = new MIBitmap
        {
            [0] = rs.Path != null,
            [1] = rs.Descriptor != null,
            [2] = rs.Items != null
        };

        writer.WriteBitmap(bitmap);
        writer.WriteFlags(rs.Flags);
        writer.Write(rs.TotalCount);
        writer.Write(rs.Offset);

        if (rs.Path != null) writer.Write(rs.Path);
        if (rs.Descriptor != null) WriteDescriptor(writer, rs.Descriptor);

        if (rs.Items != null)
        {
            if (rs.Descriptor == null && rs.Items.Count > 0)
            {
                throw new MIFrameSerializationException(
                    $"E4096-23: MI record set [{rs.Path}] holds records but no descriptor.");
            }

            writer.WriteList(rs.Items, (w, item) => MIRecordWriter.WriteRecord(w, rs.Descriptor,
                item as MIRecord ?? throw new MIFrameSerializationException(
                    $"E4096-24: MI record set [{rs.Path}] item [{item}] was not a record.")));
        }
    }

    public static void WriteDescriptor(MIWriter writer, MIRecordDescriptor descriptor)
    {
        var bitmap = new MIBitmap
        {
            [0] = descriptor.TypeIdentifier != null,
            [1] = descriptor.Fields != null
        };

        writer.WriteBitmap(bitmap);

        if (descriptor.TypeIdentifier != null) writer.Write(descriptor.TypeIdentifier);
        if (descriptor.Fields != null) writer.WriteList(descriptor.Fields, WriteColumn);
    }

    /// <summary>
    /// The accessor is reflection data of this process and is not written.
    /// </summary>
    public static void WriteColumn(MIWriter writer, MIColumn column)
    {
        var bitmap = new MIBitmap
        {
            [0] = column.Name != null,
            [1] = column.CellTemplate != null,
            [2] = column.Width != null,
            [3] = column.TextAlign != null,
            [4] = column.LabelRID != null
        };

        writer.WriteBitmap(bitmap);
        writer.WriteTag((int)column.DataType);
        writer.WriteFlags(column.Flags);

        if (column.Name != null) writer.Write(column.Name);
        if (column.CellTemplate != null) writer.Write(column.CellTemplate);
        if (column.Width != null) writer.Write(column.Width);
        if (column.TextAlign != null) writer.Write(column.TextAlign);
        if (column.LabelRID != null) writer.Write(column.LabelRID);
    }
}
