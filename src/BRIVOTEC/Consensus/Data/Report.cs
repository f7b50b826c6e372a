using System.Collections.Generic;
using System.Linq;

using DRATAVEL.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Consensus.Messages;


namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Contains results of one or more observers investigating a failure detection condition.
    /// </summary>
    public class Report
    {

        /// <summary>
        /// Subject is the node reported as failed. Issuers are the nodes that reported it.
        /// </summary>
        public NetworkAddress Subject;
        public NetworkAddress[] Issuers;

        public Report(FailureMessage message)
        {
            // The failure message's recipient is the reporter and its sender is the subject.
            Issuers = new NetworkAddress[] { message.Recipient };
            Subject = message.Sender;
        }

        public Report(NetworkAddress subject, IEnumerable<NetworkAddress> issuers)
        {
            Subject = subject;
            Issuers = issuers.ToArray();
        }
    }
}
