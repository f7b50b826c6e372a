using System;
using Common;

namespace BRIVOTEC.Security
{
    /// <summary>
    /// Hands out message timestamps; they never repeat within the process, so a timestamp also
    /// identifies its request.
    /// </summary>
    public static class TimestampFactory
    {
        public static DateTime GetNextTimestamp() => UniqueTimeSource.GetUniqueTime();
    }
}
