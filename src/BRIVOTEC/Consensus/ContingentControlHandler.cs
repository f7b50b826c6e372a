/*
 * Answers control requests for contingent node monitoring by returning a response message at once
 * and filling its body on a background task. That task deserializes the request frame from the
 * input body and dispatches on its action. It then writes either a statistics response or an error
 * response frame into the output body and flushes it. The only action handled is statistics
 * retrieval, computed from the node given at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Statistics;
using BRIVOTEC.Consensus.Serialization;

using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network;
using Common;
using Common.Stateful;
using DRATAVEL.Network.Abstract;
using BRIVOTEC.Consensus.Factory;

namespace BRIVOTEC.Consensus
{
    /********************************************************************************************************/
    // What it does: Handles CCCI control requests for contingent node monitoring.
    internal class ContingentControlHandler : StatefulObject
    /********************************************************************************************************/
    {
        public NetworkConsensusNode Node { get; }

        public ContingentControlHandler(NetworkConsensusNode node)
        {
            this.Node = node;
        }

        public IEnumerable<Message> ReceiveMessage(IFunctionCallContext context, RelayMessage input)
        {
            RelayMessage output = MessageFactory.CreateResponse(input);
            ControlResponseHeader response = new ControlResponseHeader();
            // The body is written after this method has yielded output, so a caller may hold the
            // message before its body is filled; Process alone writes and flushes output.Body.
            Task.Factory.StartNew(() => Process(context, input, output));
            yield return output;
        }

        private void Process(IFunctionCallContext context, RelayMessage input, RelayMessage output)
        {
            try
            {
                // A frame that does not deserialize to a ControlRequestHeader becomes null here
                // and is reported below as an unexpected request.
                ControlRequestHeader rq = ControlFrameSerializer.Deserialize(input.Body) as ControlRequestHeader;

                if (rq != null)
                {
                    // Action names are matched exactly; a null action and any other name both
                    // throw, so they end in the error response below.
                    switch (rq.Action)
                    {
                        case "consensus-statistics":
                            ContingentStatisticsFromUrn(output.Body);
                            break;
                        case null:
                            throw new NotSupportedException("E4784-06: CCCI control action required.");
                        default:
                            throw new NotSupportedException("E4772-07: CCCI control action " + rq.Action.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                    }
                }
                else
                {
                    throw new NotSupportedException("E4772-06: CCCI control request expected.");
                }

                Trace(false, "M4772-14: CUBE contingent CONTROL processing completed " + output.Body.TotalBytesSent + " bytes.");
            }
            catch (Exception e)
            {   Exception p = e.PruneToSignificant();
                // Any failure, including the unsupported cases above, is logged and sent back as a
                // ControlResponseHeader carrying only the pruned exception's message, written into
                // the same output body.
                Warning(true, "W4784-10: CUBE contingent CONTROL failed: " + p.Message, p);
                ControlResponseHeader errorResponse = new ControlResponseHeader();
                errorResponse.ErrorMessage = p.Message;
                ControlFrameSerializer.Serialize(output.Body, errorResponse);
                /* continue */
            }

            // Runs on both the success and the error path, so whichever frame was written gets
            // flushed.
            output.Body.Flush();

            /* done */
        }

        private void ContingentStatisticsFromUrn(Stream output)
        {
            StatisticsSummary statisticsSummary;
            ControlResponseHeader header = new ControlResponseHeader();

            statisticsSummary = StatisticsComputer.ComputeStatistics(Node);
            Trace(false, "M4772-09: CCCI statistics found " + statisticsSummary.Buckets.Length + " bucket(s):", statisticsSummary.ToDebugString());

            header.ContentType = "statistics-summary";
            // The header, with content type statistics-summary, is written before the summary, so
            // the body holds two consecutive serialized parts.
            ControlFrameSerializer.Serialize(output, header);
            StatisticsSummarySerializer.Serialize(output, statisticsSummary);
        }
    }
}
