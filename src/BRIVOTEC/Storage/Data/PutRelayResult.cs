/*
 * Put result; StorageCommandSerializer maps it to the PutResult identifier.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Storage.Abstract;

namespace BRIVOTEC.Storage.Data
{
    public class PutRelayResult : StorageActionResult
    {
    }
}
