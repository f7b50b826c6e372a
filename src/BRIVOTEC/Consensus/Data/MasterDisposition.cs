/*
 * Master roles with lower-case names, where unspecified is the zero default.
 */
namespace BRIVOTEC.Consensus.Data
{
    public enum MasterDisposition
    {
        unspecified = 0,
        primary = 1,
        replica = 2,
    }
}
