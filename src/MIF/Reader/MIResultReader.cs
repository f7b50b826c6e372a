using System.Text;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Serialization;

namespace MIF.Reader;

/// <summary>
/// Reads a result in the layout <see cref="Writers.MIResultWriter"/> writes, and sums a result up
/// as text.
/// </summary>
public static class MIResultReader
{
    /// <summary>
    /// One line for the result (origin, container path, error message), one for each record set
    /// (path and number of records), and the nested results indented below.
    /// </summary>
    public static string ToSummaryString(MIResult result)
    {
        var sb = new StringBuilder();

        AppendSummary(sb, result, 0);

        return sb.ToString().TrimEnd('\n');
    }

    public static MIResult ReadResult(MIReader reader)
    {
        MIBitmap bitmap = reader.ReadBitmap();

        return new MIResult
        {
            ContainerPath = bitmap[0] ? reader.ReadString() : null,
            ErrorMessage = bitmap[1] ? reader.ReadString() : null,
            Origin = bitmap[2] ? reader.ReadString() : null,
            RecordSets = bitmap[3] ? reader.ReadList(ReadRecordSet) : null,
            Results = bitmap[4] ? reader.ReadList(ReadResult) : null
        };
    }

    /// <summary>
    /// Sets are read back untyped: their items are MIRecord rows in column order.
    /// </summary>
    public static MIRecordSet ReadRecordSet(MIReader reader)
    {
        MIBitmap bitmap = reader.ReadBitmap();
        var rs = new MIRecordSet();

        rs.Flags = reader.ReadFlags<MIRecordSetFlags>();
        rs.TotalCount = reader.ReadInt32();
        rs.Offset = reader.ReadInt32();
        rs.Path = bitmap[0] ? reader.ReadString() : null;
        rs.Descriptor = bitmap[1] ? ReadDescriptor(reader) : null;

        if (bitmap[2])
        {
            rs.Items = reader.ReadList<object>(r => MIRecordReader.ReadRecord(r, rs.Descriptor));
        }

        return rs;
    }

    public static MIRecordDescriptor ReadDescriptor(MIReader reader)
    {
        MIBitmap bitmap = reader.ReadBitmap();

        return new MIRecordDescriptor
        {
            TypeIdentifier = bitmap[0] ? reader.ReadString() : null,
            Fields = bitmap[1] ? reader.ReadList(ReadColumn) : null
        };
    }

    public static MIColumn ReadColumn(MIReader reader)
    {
        MIBitmap bitmap = reader.ReadBitmap();
        var column = new MIColumn();

        column.DataType = (MIDataType)reader.ReadTag();
        column.Flags = reader.ReadFlags<MIColumnFlags>();
        column.Name = bitmap[0] ? reader.ReadString() : null;
        column.CellTemplate = bitmap[1] ? reader.ReadString() : null;
        column.Width = bitmap[2] ? reader.ReadString() : null;
        column.TextAlign = bitmap[3] ? reader.ReadString() : null;
        column.LabelRID = bitmap[4] ? reader.ReadString() : null;

        return column;
    }

    private static void AppendSummary(StringBuilder sb, MIResult result, int level)
    {
        string indent = new string(' ', 2 * level);

        sb.Append(indent).Append('[').Append(result.Origin).Append(']');

        if (result.ContainerPath != null)
        {
            sb.Append(' ').Append(result.ContainerPath);
        }

        if (result.ErrorMessage != null)
        {
            sb.Append(": ").Append(result.ErrorMessage);
        }

        sb.Append('\n');

        if (result.RecordSets != null)
        {
            foreach (var rs in result.RecordSets)
            {
                int count = rs.Items?.Count ?? 0;

                sb.Append(indent).Append("  ").Append(rs.Path).Append(": ").Append(count).Append(" record(s)");

                // A page of a longer list also names the total.
                if (rs.TotalCount > count)
                {
                    sb.Append(" of ").Append(rs.TotalCount);
                }

                sb.Append('\n');
            }
        }

        if (result.Results != null)
        {
            foreach (var nested in result.Results)
            {
                AppendSummary(sb, nested, level + 1);
            }
        }
    }
}
