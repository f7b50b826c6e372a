/*
 * Pairs a write context with a radical; TriggerNotifications reads the Write of each entry.
 */
using DORLERIA.Changes;

namespace DORLERIA.Namespaces
{
    class Notification
    {
        public WriteContext Write { get; }

        public ChangeRadical R { get; }

        public Notification(WriteContext write, ChangeRadical r)
        {
            Write = write;
            R = r;
        }
    }
}
