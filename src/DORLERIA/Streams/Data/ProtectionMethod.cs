/*
 * Stream protection method: None, the default, or SP4253.
 */
namespace DORLERIA.Streams.Data
{
    public enum ProtectionMethod
    {
        None,
        SP4253
    }
}
