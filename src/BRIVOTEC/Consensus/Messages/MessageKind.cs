/*
 * Numeric message kinds grouped in ranges. Insert, Congregate and Master use 1, 2 and 5, leaving 3
 * and 4 unused. Synchronize, Quota and Ping start at 17 (0x11). QUERY and ATTACH start at 33
 * (0x21). Status and service messages run from 81 (0x51) to 87. FailureMessage is 95 (0x5F).
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Sockets.Abstract;

namespace BRIVOTEC.Consensus.Messages
{
    public enum MessageKind
    {
        Insert = 1,
        Congregate = 2,
        Master = 5,
        Synchronize = 17,       // 0x00000011
        Quota = 18,             // 0x00000012
        Ping = 19,              // 0x00000013

        QUERY = 33,             // 0x00000021
        ATTACH = 34,            // 0x00000022

        StatusMessage = 81,      // 0x00000051
        CertificateMessage =82,  // 0x00000052
        StorageMessage = 83,     // 0x00000053
        ReplicationMessage=84,   // 0x00000054
        AuthenticationMessage=85,// 0x00000055
        ClientStatus=86,         // 0x00000056
        ControlInterface=87,     // 0x00000057

        FailureMessage = 95      // 0x0000005F
    }
}
