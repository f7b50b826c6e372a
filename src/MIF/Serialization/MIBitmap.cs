using System.Collections.Generic;

namespace MIF.Serialization;

/// <summary>
/// Bit set packed 7 bits per byte. The high bit of each byte is a continuation flag, so it never
/// holds data.
/// </summary>
public class MIBitmap
{
    public MIBitmap()
    {
        _bytes = new List<byte>();
    }

    public MIBitmap(List<byte> list)
    {
        _bytes = list;
    }

    public bool this[int index]
    {
        get => GetBit(index);
        set => SetBit(index, value);
    }

    public byte[] GetBytes() => _bytes.ToArray();

    /// <summary>
    /// Index 9 is in byte 1 (9 / 7), bit 2 (9 % 7).
    /// </summary>
    private void SetBit(int index, bool value)
    {
        // integers are written as 7 bits / byte so that the MSB is escape

        var iarray = index / 7;
        var ibyte = index % 7;

        // initialize

        while (iarray >= _bytes.Count)
        {
            // Before a byte is appended, the continuation bit is set on the current last byte.
            // Only the new final byte keeps it clear, which is how ReadBitmap finds the end.
            if (_bytes.Count > 0)
            {
                _bytes[_bytes.Count - 1] |= 0x80;
            }

            _bytes.Add(0);
        }

        // set flag

        if (value)
        {
            // The bit is at most 6, so data bits never touch the continuation bit.
            _bytes[iarray] = (byte)(_bytes[iarray] | (1 << ibyte));
        }
        else
        {
            _bytes[iarray] = (byte)(_bytes[iarray] & ~(1 << ibyte));
        }
    }

    private bool GetBit(int index)
    {
        bool result;

        // integers are written as 7 bits / byte so that the MSB is escape

        var iarray = index / 7;
        var ibyte = index % 7;

        // read flag

        if (iarray < _bytes.Count)
        {
            result = (_bytes[iarray] & (1 << ibyte)) != 0;
        }
        else
        {
            result = false;
        }

        return result;
    }

    private readonly List<byte> _bytes;
}
