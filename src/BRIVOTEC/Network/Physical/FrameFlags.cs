/*
 * Internal frame flags with one bit each and no zero member.
 */
namespace BRIVOTEC.Network.Physical
{
    enum FrameFlags
    {
        Start = 0x01,
        Final = 0x02,
        Data = 0x04
    }
}
