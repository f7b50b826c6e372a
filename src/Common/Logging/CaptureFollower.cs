/*
 * Keeps each message that passes the follower's inclusion check in memory under one lock, and
 * hands out copied slices of those messages for inspection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Logging
{
    public class CaptureFollower : LogFollower
    {
        readonly object _lockobj = new Object();
        readonly List<ILogMessage> _messages = new List<ILogMessage>();
        public CaptureFollower()
        {
        }
        public IEnumerable<ILogMessage> Read(int start = 0, int count = int.MaxValue)
        {
            lock (_lockobj)
            {
                // ToList inside the lock returns a snapshot that callers can enumerate while other
                // threads keep adding; a start past the end gives an empty list.
                return _messages.Skip(start).Take(count).ToList();
            }
        }
        public override void Submit(ILogMessage log, LogMessageSubmitOptions options)
        {
            if (IsIncluded(log, options))
            {
                lock (_lockobj)
                {
                    _messages.Add(log);
                }
            }
        }
    }
}
