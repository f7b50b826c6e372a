/*
 * Single-bit frame field markers. ControlData sits at 0x8000, well above the four low bits.
 */
using System;

namespace BRIVOTEC.Network.Physical
{
    public enum FrameBitmap: int
    {
        SLCN = 0x00_0001,
        RLCN = 0x00_0002,
        Flags = 0x00_0004,
        Data = 0x00_0008,
        ControlData = 0x00_8000,
    }
}
