/*
 * Kinds of attachment, with zero reserved for the unspecified kind.
 */
namespace BRIVOTEC.Consensus.Data
{
    public enum AttachmentKind
    {
        Unspecified = 0,
        MasterList = 1,
        Persisted = 2,
        Volatile = 3
    }
}
