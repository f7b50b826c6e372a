/*
 * Sends a control request carrying Action to every contingent node, then collects the replies and
 * post-processes them once all nodes have answered. The first Transact moves the operation from
 * Initial to Working, and entering Working builds one relay message per recipient and records that
 * recipient in _pending. Each response is deserialized on a background task, and statistics
 * summaries are added to _results. Every sender, whether it succeeded or failed, is then removed
 * from _pending. When the last pending sender is removed, PostProcessing writes Output according
 * to Format and ends in Succeeded or Failed. The file also defines ConsensusKeyOperation, a base
 * class holding a required consensus key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Consensus.Statistics;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Storage;
using Common;

namespace BRIVOTEC.Consensus.Client.Operations.Abstract
{
    public class ControlOperation : Operation
    {
        #region States - ControlOperation

        /// <summary>
        /// Entering this state sends the requests; OnTransactBefore enters it from Initial.
        /// </summary>
        private class Working : StateBase { }

        #endregion


        /// <summary>
        /// Resolved from the operation context on first use, so Context must be set before Working
        /// is entered.
        /// </summary>
        private readonly Lazy<IEnumerable<BRIVOTEC.Network.NetworkAddress>> _recipients;
        /// <summary>
        /// Computed once on first read; that read happens in post-processing, after every recipient
        /// has answered.
        /// </summary>
        private readonly Lazy<ConsensusStatisticsDataSet> _csstat;

        public String Action { get; set; }

        public ConsensusStatisticsDataSet ConsensusStatistics { get { return _csstat.Value; } }

        protected IEnumerable<BRIVOTEC.Network.NetworkAddress> Recipients { get { return _recipients.Value; } }

        public ControlOperation()
        {
            _recipients = new Lazy<IEnumerable<BRIVOTEC.Network.NetworkAddress>>(ValidateRecipients);
            _pending = new HashSet<BRIVOTEC.Network.NetworkAddress>();
            _results = new List<Object>();
            _csstat = new Lazy<ConsensusStatisticsDataSet>(ValidateContingentStatisticsDataSet);
        }

        protected override bool ShowVerbose { get { return false; } }
        protected override bool ShowState { get { return false; } }

        private IEnumerable<BRIVOTEC.Network.NetworkAddress> ValidateRecipients()
        {
            return Context.ContingentNodes;
        }

        /// <summary>
        /// Keeps only the StatisticsSummary instances among the captured results and merges them
        /// into one dataset; results of any other type are skipped.
        /// </summary>
        private ConsensusStatisticsDataSet ValidateContingentStatisticsDataSet()
        {
            ConsensusStatisticsDataSet ds;

            var summaries = _results.OfType< StatisticsSummary>();

            ds = StatisticsConverter.MergeConsensusStatistics(summaries);

            return ds;
        }

        protected override void EnterState(StateBase sold, StateBase snew)
        {
            base.EnterState(sold, snew);

            if (snew is Working)
            {
                OnEnterWorking();
                return;
            }
        }

        private void OnEnterWorking()
        {
            // Each recipient is added to _pending before its message is passed to Send. Inside
            // Transact, Send only queues the message, and the caller receives it in Transact's
            // returned list.
            foreach (var recipient in Recipients)
            {
                RelayMessage message = new RelayMessage();

                message.Type = new MessageType((ushort)MessageKind.ControlInterface);
                message.Recipient = recipient;

                ControlRequestHeader header = new ControlRequestHeader();

                header.Action = Action;

                // The header is written into the body stream and flushed before the message is
                // queued, so the body is complete when it leaves.
                ControlFrameSerializer.Serialize(message.Body, header);
                message.Body.Flush();

                _pending.Add(recipient);

                Send(message);
            }
        }

        protected override void OnTransactBefore()
        {
            base.OnTransactBefore();

            // Only the first Transact leaves Initial. A blank Action throws here, and Transact
            // turns that exception into the Failed state.
            if (State is Initial)
            {
                if (String.IsNullOrWhiteSpace(Action))
                {
                    throw new ArgumentException("E4784-08: CUBE operation CONTROL requires [Action] parameter.");
                }

                SetState(new Working());
                return;
            }
        }

        protected override void OnTransact(Message message)
        {
            var response = message as RelayMessage;

            // Responses are handled off the calling thread, so ReceiveResponse, CaptureResult and
            // ReportResponse can run at the same time for different senders; this is why _pending
            // and _results are locked.
            if (response != null && response.IsResponse)
            {
                Task.Factory.StartNew(() => ReceiveResponse(response)).ContinueWith(t =>
                {
                    // A fault in ReceiveResponse still reports the sender as answered, so a node
                    // that fails does not hold back completion for the others.
                    Exception error = t.Exception;

                    if (error != null)
                    {
                        error =  error.PruneToSignificant();
                        Warning(true, "W4772-12: CCCI error response: "
                                   + error.Message, error);
                        ReportResponse(response.Sender, error);
                    }
                });

                return;
            }

            base.OnTransact(message);
        }

        /// <summary>
        /// Format matching is case-sensitive: null, "xml" or ".xml" writes XML, and "svg" or ".svg"
        /// writes a flower diagram. Any other value throws, which PostProcessing turns into Failed.
        /// An Output stream supplied by the caller is reused; otherwise a new MemoryStream is
        /// created.
        /// </summary>
        private void ConvertConsensusStatistics()
        {
            switch (Format)
            {
                case "svg":
                case ".svg":
                    OutputContentType = "image/svg+xml";
                    Output = Output ?? new MemoryStream();
                    StatisticsConverter.ConvertConsensusStatisticsToFlower(Output, ConsensusStatistics);
                    return;

                case null:
                case "xml":
                case ".xml":
                    OutputContentType = "application/xml";
                    Output = Output ?? new MemoryStream();
                    ConsensusStatistics.WriteXml(Output);
                    return;

                default:
                    throw new NotSupportedException("E4784-01: CCCI format " + Format.Quote() + " was not supported.");
            }
        }

        /// <summary>
        /// Throws if the body is not a control-response header or if the header carries an error
        /// message; the continuation in OnTransact then reports this sender with that error.
        /// </summary>
        private void ReceiveResponse(RelayMessage message)
        {
            Object result = null;

            ControlResponseHeader header = ControlFrameSerializer.Deserialize(message.Body) as ControlResponseHeader;

            if (header != null)
            {
                if (header.ErrorMessage != null)
                {
                    throw new ApplicationException(header.ErrorMessage);
                }

                // Only "statistics-summary" content is captured. Any other content type is logged,
                // and the sender still counts as answered.
                switch (header.ContentType)
                {
                    case "statistics-summary":
                        CaptureResult(StatisticsSummarySerializer.Deserialize(message.Body));
                        break;

                    default:
                        Warning(true, "W4772-16: CCCI content-type " + header.ContentType.Quote() + " was not supported.");
                        break;
                }

                Trace(ShowVerbose, "W4772-11: CCCI got " + header.ContentType.Quote() + " response:",
                      header.ToDebugString(),
                      result.ToDebugString());

                ReportResponse(message.Sender);
                return;
            }

            throw new ApplicationException("E4772-10: CCCI expected control-response.");
        }

        /// <summary>
        /// A sender is removed only once, so a duplicate or unknown sender changes nothing, and
        /// completion fires only on the removal that empties the set. PostProcessing runs after the
        /// lock is released.
        /// </summary>
        private void ReportResponse(BRIVOTEC.Network.NetworkAddress sender, Exception error = null)
        {
            Boolean complete = false;

            lock (_pending)
            {
                if (_pending.Remove(sender))
                {
                    if (_pending.Count == 0)
                    {
                        complete = true;
                    }
                }
            }

            if (complete)
            {
                PostProcessing();
            }
        }

        private readonly HashSet<BRIVOTEC.Network.NetworkAddress> _pending;
        private readonly List<Object> _results;

        /// <summary>
        /// Locked because concurrent response tasks may add results at the same moment.
        /// </summary>
        private void CaptureResult(Object result)
        {
            lock (_results)
            {
                Trace(ShowVerbose, "M4784-09: CCCI capture [" + result + "] ...");
                _results.Add(result);
            }
        }

        /// <summary>
        /// Runs on the task thread of the last response. Only "consensus-statistics" produces
        /// output; any other action is logged and still succeeds. An exception from the conversion
        /// ends in Failed.
        /// </summary>
        private void PostProcessing()
        {
            try
            {
                switch (Action)
                {
                    case "consensus-statistics":
                        ConvertConsensusStatistics();
                        break;

                    default:
                        Warning(true, "W4773-03: CUBE operation CONTROL no post-processing for action " + Action.Quote() + ".");
                        break;
                }

                SetState(new Succeeded());
            }
            catch (Exception error)
            {
                SetFailed(error);
            }
        }

        /// <summary>
        /// Set during conversion to match the kind of content written to Output.
        /// </summary>
        public String OutputContentType { get; private set; }

        /// <summary>
        /// The caller may supply this stream to receive the output; if it is null, post-processing
        /// creates one.
        /// </summary>
        public MemoryStream Output { get; set; }

        public String Format { get; set; }
    }

    /// <summary>
    /// Base for operations bound to a single consensus key. The key must be non-null and cannot be
    /// replaced afterward.
    /// </summary>
    public abstract class ConsensusKeyOperation : Operation
    {
        public ConsensusKey Key { get; private set; }

        protected ConsensusKeyOperation(ConsensusKey key)
        {
            if (key == null) throw new ArgumentNullException("key"); Key = key;
        }
    }
}
