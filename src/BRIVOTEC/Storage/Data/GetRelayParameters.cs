/*
 * Get command; StorageCommandSerializer maps it to the GetCommand identifier.
 */
using BRIVOTEC.Storage.Abstract;

namespace BRIVOTEC.Storage.Data
{
    public class GetRelayParameters : StorageCommand
    {
    }
}
