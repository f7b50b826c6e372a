/*
 * IncludeChildren selects subtree listening, and Tree is a shared preset with it set.
 */
namespace DORLERIA.Namespaces
{
    public class NotifyOptions
    {
        public static readonly NotifyOptions Tree = new NotifyOptions() { IncludeChildren = true };

        public bool IncludeChildren { get; set; }
    }
}
