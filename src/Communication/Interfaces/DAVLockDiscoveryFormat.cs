/*
 * A memberless content-format marker which, unlike several of its siblings, is not sealed.
 */
namespace Communication.Interfaces
{
    public class DAVLockDiscoveryFormat : DAVContentFormat
    {
        public DAVLockDiscoveryFormat() {}
    }
}
