/*
 * Put command; StorageCommandSerializer maps it to the PutCommand identifier.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Storage.Abstract;

namespace BRIVOTEC.Storage.Data
{
    public class PutRelayParameters : StorageCommand
    {
    }
}
