/*
 * Plain data holder implementing ILogMessage and ILogMessageIdentification, with every field
 * settable, so a message, including its Key, Origin and Sequence, can be filled in entirely from
 * stored data.
 */
using System;

namespace Common.Logging
{
    class ArchivedLogMessage : ILogMessage, ILogMessageIdentification
    {
        /// <summary>
        /// Body and Context start as empty arrays, so a new message can be enumerated before they
        /// are assigned.
        /// </summary>
        public ArchivedLogMessage()
        {
            Body = new ILogMessageContent[0];
            Context = new object[0];
        }

        public string Application { get; set; }
        public string Key { get; set; }
        public string EventCode { get; set; }
        public DateTime EventTime { get; set; }
        public string Origin { get; set; }
        public LogSeverity Severity { get; set; }
        public string Header { get; set; }
        public string Source { get; set; }
        public string MachineName { get; set; }
        public string ProcessIdentifier { get; set; }
        public string ThreadIdentifier { get; set; }
        public ILogMessageContent[] Body { get; set; }
        public object[] Context { get; set; }
        public long Sequence { get; set; }
    }
}
