using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MIF.Serialization;

/// <summary>
/// Writes the primitives that <see cref="MIReader"/> reads back: bitmaps, flags and tags as 7-bit
/// encoded ints, and lists behind a fixed 4-byte count.
/// </summary>
public class MIWriter : BinaryWriter
{
    public MIWriter(Stream output, bool leaveOpen)
        : base(output, Encoding.UTF8, leaveOpen)
    {
    }

    /// <summary>
    /// An empty bitmap is written as one zero byte, so the reader always finds a final byte.
    /// </summary>
    public void WriteBitmap(MIBitmap bitmap)
    {
        var bytes = bitmap.GetBytes();

        if (bytes.Length == 0)
        {
            Write((byte)0);
        }
        else
        {
            Write(bytes);
        }
    }

    public void WriteFlags<T>(T flags) where T : Enum => Write7BitEncodedInt(Convert.ToInt32(flags));

    public void WriteTag(int tag) => Write7BitEncodedInt(tag);

    public void WriteList<T>(ICollection<T> list, Action<MIWriter, T> es)
    {
        Write(list.Count);

        foreach (var item in list)
        {
            es.Invoke(this, item);
        }
    }

    public void WriteStringList(ICollection<string> values)
    {
        Write(values.Count);

        foreach (var value in values)
        {
            Write(value);
        }
    }
}
