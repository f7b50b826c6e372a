/*
 * Reads management data as binary with UTF-8 strings: bitmaps, flags, tags and count-prefixed
 * lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MIF.Serialization;

public class MIReader : BinaryReader
{
    public MIReader(Stream input, bool leaveOpen)
        : base(input, Encoding.UTF8, leaveOpen)
    {
    }

    /// <summary>
    /// Keeps reading while the high bit is set, matching MIBitmap, which sets 0x80 on every byte
    /// except the last. For example, 0x81 then 0x02 reads two bytes.
    /// </summary>
    public MIBitmap ReadBitmap()
    {
        byte written;
        var list = new List<byte>();

        do
        {
            written = ReadByte();
            list.Add(written);
        }
        while ((written & 0x80) != 0);

        return new MIBitmap(list);
    }

    /// <summary>
    /// The flag value is stored as a 7-bit encoded integer and converted into the requested enum.
    /// </summary>
    public T ReadFlags<T>() where T : Enum => (T)Enum.ToObject(typeof(T), Read7BitEncodedInt());

    public int ReadTag() => Read7BitEncodedInt();

    public List<T> ReadList<T>(Func<MIReader, T> es)
    {
        List<T> result = new();

        // The count is a fixed four-byte integer. A zero or negative count yields an empty list.
        var count = ReadInt32();

        for (int i = 0; i < count; i++)
        {
            result.Add(es.Invoke(this));
        }

        return result;
    }

    public List<string> ReadStringList()
    {
        int count = ReadInt32();

        List<string> values = new();

        while (count-- > 0) values.Add(ReadString());

        return values;
    }
}
