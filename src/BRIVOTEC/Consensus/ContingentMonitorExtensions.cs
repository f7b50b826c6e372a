/*
 * Adds extension methods that render certificate stores and contingent monitors as
 * one-line-per-entry debug text, plus a predicate deciding whether a node's synchronization should
 * start.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using Common;
using System.Text;

namespace BRIVOTEC.Consensus
{
    /********************************************************************************************************/
    // What it does: Holds the contingent monitor extensions logic.
    public static class ContingentMonitorExtensions
    /********************************************************************************************************/
    {
        public static string ToDebugString(this ICertificateStore cs)
        {
            StringBuilder sb = new StringBuilder();

            foreach (CertificateSubjectStatus status in cs.Certificates)
            {
                // One line per certificate: the subject padded to 30 characters, then its accept
                // voter count.
                sb.AppendFormat("D4748-02: [{0,-30}] {1}", status.Subject, status.NumberOfAcceptVoters);
                sb.AppendLine();
            }

            return sb.ToString();
        }

        public static string ToDebugString(this IContingentMonitor monitor, IContingentRoutingTable rt = null)
        {
            StringBuilder sb = new StringBuilder();

            foreach (IContingentNodeMonitor node in monitor.Nodes)
            {
                // A missing certificate status is replaced by a new default one so status.Subject
                // can be read; the route lookup runs only when a routing table is passed.
                CertificateSubjectStatus status = node.CertificateStatus ?? new CertificateSubjectStatus();
                RoutingVector rv = rt != null ? rt.GetRoute(node.Address) : null;

                // Each flag column prints a letter or a space: A active, L local, C member, Q
                // status pending, S synchronization completed, R route known; the synchronization
                // state follows, quoted and padded to 16.
                sb.AppendLine("D4748-09: "
                    + node.Address?.ToString() + " "
                    + (node.IsActive ? "A" : " ")
                    + (node.IsLocal ? "L" : " ")
                    + (node.IsMember ? "C" : " ")
                    + (node.IsStatusPending ? "Q" : " ")
                    + (node.Synchronization == SynchronizationState.Completed ? "S" : " ")
                    + (rv != null ? "R" : " ")
                    + " " + node.Synchronization.ToString().SQLIDQuote().PadRight(16)
                    + " [" + status.Subject?.ToString() + "]"
                    );
            }

            return sb.ToString();
        }

        public static bool ShouldSynchronizationBeStarted(this IContingentNodeMonitor node)
        {
            // True only for a remote, active node with no pending status whose synchronization has
            // not started; any other combination returns false.
            return node.IsStatusPending == false && node.IsActive == true && node.IsLocal == false && node.Synchronization == SynchronizationState.NotStarted;
        }
    }
}
