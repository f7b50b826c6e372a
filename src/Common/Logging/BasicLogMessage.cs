/*
 * Builds a log message in place. The constructor stamps identity and environment fields, and
 * callers then append body contents and context objects. Commit checks the header and fills a
 * missing event time. Submit does the same and hands the message to LogContext.Current. The copy
 * constructor rebuilds a message from any ILogMessage and keeps its Key rather than drawing a new
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Common.Logging
{
    // ReSharper disable once InconsistentNaming
    class BasicLogMessage : ILogMessageTemplate, ILogMessageIdentification, ILogMessage
    {
        public string Application { get; set; }
        public string Key { get; private set; }
        public string EventCode { get; set; }
        public DateTime EventTime { get; set; }
        public string Origin { get; set; }
        public LogSeverity Severity { get; set; }
        public string Header { get; set; }
        public string Source { get; set; }
        public string MachineName { get; set; }
        public string ProcessIdentifier { get; set; }
        public string ThreadIdentifier { get; set; }
        /// <summary>
        /// Each get copies the list with ToArray, so editing the returned array does not change the
        /// message; add contents through AddContents or AddData.
        /// </summary>
        public ILogMessageContent[] Body { get { return _content.ToArray(); } }
        public object[] Context { get; set; }
        public long Sequence { get; set; }
        /// <summary>
        /// Runs once per process: the machine name and process id, with their labels, go through
        /// ToSeparatorList(":"), ToSHA256 and ToBase32, giving one Origin value shared by all
        /// messages made with the parameterless constructor.
        /// </summary>
        static BasicLogMessage()
        {
            _origin = new[]
            {
                "quasadex:machine",Environment.MachineName,
                "pid",Process.GetCurrentProcess().Id.ToString()
            }.ToSeparatorList(":").ToSHA256().ToBase32();
        }
        readonly List<ILogMessageContent> _content = new List<ILogMessageContent>();
        private static readonly string _origin;
        public BasicLogMessage()
        {
            Origin = _origin;
            Severity = LogSeverity.none;
            Context = new object[0];
            // 32 fresh random bytes per message, Base32-encoded, give each message its own Key.
            var keyp = new byte[32];
            RandomNumberGenerator.Create().GetBytes(keyp);
            Key = keyp.ToBase32();
            // Reads LogContext.Current, so a current context must exist before a message is
            // constructed; a null context machine name falls back to Environment.MachineName.
            Application = LogContext.Current.Application;
            MachineName = LogContext.Current.MachineName ?? Environment.MachineName;
            ProcessIdentifier = Process.GetCurrentProcess().Id.ToString();
            ThreadIdentifier = Thread.CurrentThread.ManagedThreadId.ToString();
        }
        public BasicLogMessage(ILogMessage message)
        {
            Application = message.Application;
            Context = new object[0];
            AddContents(message.Body);
            EventCode = message.EventCode;
            EventTime = message.EventTime;
            Header = message.Header;
            Key = message.Key;
            MachineName = message.MachineName;
            Origin = message.Origin;
            Sequence = message.Sequence;
            Severity = message.Severity;
            Source = message.Source;
            ThreadIdentifier = message.ThreadIdentifier;
        }
        public void AddContents(IEnumerable<ILogMessageContent> contents)
        {
            _content.AddRange(contents);
        }
        public void AddData(object argument)
        {
            //Add data
            if (!(argument is string str && string.IsNullOrWhiteSpace(str)) && argument != null)
            {
                // Null arguments and strings that are empty or whitespace are dropped; anything
                // else becomes one content entry through a new LogContentConverter.
                _content.Add(new LogContentConverter().ConvertToLogContent(argument));
            }
        }
        public void AddContext(object obj)
        {
            // Allocates a new array one element longer on each call, so Context is replaced rather
            // than grown in place.
            Context = Context.Concat(new[] { obj }).ToArray();
        }
        public ILogMessage Commit()
        {
            CheckMessageHeader();
            // The header is checked first, so a message without one throws before any event time
            // is set; EventTime is filled only while it is still default.
            EnsureEventTime();
            return this;
        }
        public void Submit()
        {
            if (String.IsNullOrWhiteSpace(Header))
            {
                throw new ArgumentException("E2065-02: empty log header specified.");
            }
            LogContext.Current.Submit(Commit());
        }
        private void EnsureEventTime()
        {
            if (EventTime == default(DateTime))
            {
                EventTime = UniqueTimeSource.GetUniqueTime();
            }
        }
        private void CheckMessageHeader()
        {
            if (String.IsNullOrWhiteSpace(Header))
            {
                throw new ArgumentException("E2065-92: log message non-empty 'Header' required.");
            }
        }
    }
}
