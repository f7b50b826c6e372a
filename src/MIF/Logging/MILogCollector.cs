namespace MIF.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Common;
    using Common.Logging;
    using Converters;
    using MIF.Abstract;
    using MIF.Data;
    using MIF.Logging.Data;

    /// <summary>
    /// Keeps the most recent log messages, newest first, and serves them as record sets through the
    /// MI manager.
    /// </summary>
    public class MILogCollector : MISourceBase, ILogFollower
    {
        private readonly List<ILogMessage> _messages;

        protected static MIManager Manager => MIManager.Instance;
        /// <summary>
        /// Upper bound on stored messages; the oldest are dropped once more than 1000 have been
        /// kept.
        /// </summary>
        protected int MessageCountLimit => 1000;

        public MILogCollector()
        {
            this._messages = new List<ILogMessage>();
            this.AddHandler<QueryEvent>(this.ProcessQuery);
            Manager.Register(this, new MISourceParameters { Key = "LogCollector" });
            LogContext.Default.AddFollower(this);
        }
        protected override void Dispose(bool disposing)
        {
            this._messages.Clear();
            Manager.UnRegister(this);
            base.Dispose(disposing);
        }
        private void ProcessQuery(QueryEvent e)
        {
            MIQueryAnalyzer qa = new MIQueryAnalyzer(e.Parameters);

            try
            {
                // A query with no path returns a description of this source and the collections it
                // offers.
                if (qa.NumberOfSegments == 0)
                {
                    e.Result = CreateResult().WithRecordSet(this.GetSelfRS()).WithRecordSet(this.GetCollectionsRS());
                }
                else
                {
                    string name = qa.Names.First();
                    LogSeverity severity;
                    switch (name)
                    {
                        case "Warnings":
                            severity = LogSeverity.warning;
                            break;

                        case "AllMessages":
                            // none is taken as the lowest level, so every message passes the
                            // severity filter.
                            severity = LogSeverity.none;
                            break;

                        default:
                            throw new NotSupportedException($"E4125-15: MIFL query {qa.Path.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} not supported.");
                    }

                    e.Result = this.CreateMessagesResult(name, qa.Offset, qa.Fetch, severity);
                }
            }
            catch (Exception error)
            {
                // Any failure, including an unknown collection, is returned to the caller as an
                // error result, not thrown.
                this.Warning($"W4125-16: MIFL error [{error.GetType().Name}]:", error.ToSummaryString());
                e.Result = this.CreateResult().WithErrorMessage(error.ToSummaryString());
            }

            e.Complete(null);
        }
        private LogMessageMI ConvertMessage(ILogMessage argument)
        {
            LogMessageMI mi = new LogMessageMI
            {
                Header = argument.Header,
                Source = argument.Source,
                Severity = argument.Severity.ToString(),
                EventTime = argument.EventTime,
                Sequence = argument.Sequence,
            };

            // Body is set only when there is content; null and empty bodies both leave it null.
            if (0 < argument.Body?.Length)
            {
                mi.Body = Enumerable.Select(argument.Body, this.ConvertMessageContent).ToList();
            }

            return mi;
        }
        private string ConvertMessageContent(ILogMessageContent content)
        {
            string text;
            if (content.Content is string ctext)
            {
                text = ctext;
            }
            else
            {
                // Content that is not a string is shown as a placeholder line and a warning is
                // logged.
                text = $"E4882-10: content type [{content.Content?.ToString()}] unsupported.";
                this.Warning(text);
            }

            return text;
        }
        private MIResult CreateMessagesResult(string colname, int offset, int fetch, LogSeverity level)
        {
            (IEnumerable<LogMessageMI> messages, int total) = this.ReadMessages(level, offset, fetch);

            MIRecordSet recordset = MIRecordSetFactory.Create(colname, messages, MIRecordSetFlags.None);
            recordset.TotalCount = total;
            recordset.Offset = offset;
            MIResult result = this.CreateResult().WithRecordSet(recordset);

            return result;
        }

        private (IEnumerable<LogMessageMI> results, int total) ReadMessages(LogSeverity level, int offset, int fetch)
        {
            int count;
            IEnumerable<LogMessageMI> results;

            // The lock guards against Submit from other threads; ToList runs inside the lock so no
            // reader sees the list change.
            lock (this._messages)
            {
                results = Enumerable
                    .Where(this._messages, e => level <= e.Severity)
                    .Skip(offset)
                    .Take(fetch)
                    .Select(this.ConvertMessage)
                    .ToList();

                // The total counts only the stored messages that pass the severity filter, so
                // Warnings pages show the filtered count.
                count = Enumerable.Count(this._messages, e => level <= e.Severity);
            }

            return (results, count);
        }

        private MIRecordSet GetCollectionsRS()
        {
            return MIRecordSetFactory.CreateCollection(
                new MICollection("AllMessages"),
                new MICollection("Warnings"));
        }
        private MIRecordSet GetSelfRS()
        {
            return MIRecordSetFactory.CreateSelf(
                new LogCollectorMI
                {
                    Implementation = this.GetType().AssemblyQualifiedName,
                    NumberOfMessages = this._messages.Count
                });
        }
        void ILogFollower.Submit(ILogMessage message, LogMessageSubmitOptions options)
        {
            lock (this._messages)
            {
                // The sequence is the count before insertion, so numbers rise with age until the
                // cap is reached; after that each new message gets 1000, so numbers repeat.
                message.Sequence = this._messages.Count;
                // Inserting at index 0 keeps the newest first, so offset 0 is the latest message.
                this._messages.Insert(0, message);

                while (this.MessageCountLimit < this._messages.Count)
                {
                    this._messages.RemoveAt(this._messages.Count - 1);
                }
            }
        }
    }
}
