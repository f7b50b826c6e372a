using System;

namespace Common
{
    /// <summary>
    /// Hands out UTC times that never repeat within the process: each call returns a time at
    /// least one tick later than the one before, even when the clock has not moved (or moved
    /// back).
    /// </summary>
    public static class UniqueTimeSource
    {
        private static readonly Object _lockobj = new Object();
        private static DateTime _last;

        /// <summary>
        /// The first unique time of the process; log printers show event times relative to it.
        /// </summary>
        public static readonly DateTime StartTime = GetUniqueTime();

        public static DateTime GetUniqueTime()
        {
            var now = DateTime.UtcNow;
            lock (_lockobj)
            {
                if (now <= _last)
                {
                    now = _last.AddTicks(1);
                }
                _last = now;
            }
            return now;
        }
    }
}
