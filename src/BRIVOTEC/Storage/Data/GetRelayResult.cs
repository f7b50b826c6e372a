/*
 * Get result; StorageCommandSerializer maps it to the GetResult identifier.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Storage.Abstract;

namespace BRIVOTEC.Storage.Data
{
    public class GetRelayResult : StorageActionResult
    {
    }
}
