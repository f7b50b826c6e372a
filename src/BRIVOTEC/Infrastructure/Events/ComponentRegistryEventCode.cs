/*
 * Registry change codes. Added is zero, so an unset value reads as Added.
 */
namespace BRIVOTEC.Infrastructure.Events
{
    public enum ComponentRegistryEventCode
    {
        Added = 0,
        Removed = 1,
    }
}
