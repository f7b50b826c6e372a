/*
 * Picks the active contingent nodes treated as consensus participants by testing every pair of
 * them for mutual certificate trust and searching the resulting undirected trust graph for
 * cliques. The node list comes from the contingent monitor and the trust test from the certificate
 * store, both supplied at construction. Trace and Warning log only when their condition is true,
 * and Verbose is always false, so the analysis traces are not emitted.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Abstract;

using BRIVOTEC.Security.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;

using Common;
using BRIVOTEC.Security.Abstract;

using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Consensus
{
    /********************************************************************************************************/
    // What it does: Represents a contingent membership analysis.
    internal class ContingentMembershipAnalysis
    /********************************************************************************************************/
    {
        /// <summary>
        /// Only used by ToString, which labels the log headers written by Trace and Warning.
        /// </summary>
        public string Tag;

        public IContingentMonitor Contingent { get; }

        public ICertificateStore Certificates { get; }

        public ContingentMembershipAnalysis(IContingentMonitor contingent, ICertificateStore certificates)
        {
            this.Contingent = contingent;
            this.Certificates = certificates;
        }

        protected bool Verbose
        {
            get
            {
                return false;
            }
        }

        public override string ToString()
        {
            return GetType().Name + "(" + Tag + ")";
        }

        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
            { Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit(); }
        }

        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
            { Log.Create(LogSeverity.warning).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit(); }
        }

        /****************************************************************************************************/
        // What it does: Gets the lagest clique of mutually trusting certificates in a adjacency matrix.
        /****************************************************************************************************/
        public IContingentNodeMonitor[] GetConsensusNodes()
        {
            // Inactive nodes are dropped first, so matrix indices below are positions in anodes,
            // not in Contingent.Nodes.
            IContingentNodeMonitor[] anodes = Contingent.Nodes.Where(c => c.IsActive).ToArray();

            if (anodes.Length >= 2)
            {
                int length = anodes.Length;
                SparseMatrix<int> adj = new SparseMatrix<int>(length, length);
                int i;
                int j;

                Trace(Verbose, "M4749-02: contingent analysis with " + length + " node(s) ...");

                // Each unordered pair is tested once, with j starting after i, and a trusting pair
                // sets both symmetric entries; untrusting pairs stay unset in the sparse matrix.
                for (i = 0; i < length; i++)
                {
                    for (j = i + 1; j < length; j++)
                    {
                        if (i != j)
                        {
                            if (Certificates.AreMutuallyTrusting(anodes[i].Subject, anodes[j].Subject))
                            {
                                Trace(Verbose, "M4749-02: trust (" + i + ", " + j + ")");
                                adj.Set(i, j, 1);
                                adj.Set(j, i, 1);
                            }
                        }
                        else
                        {
                            /* skip equal indices */
                        }
                    }
                }

                Trace(Verbose, "M4749-02: contingent analysis undirected adjacency matrix:", adj.ToDebugString());

                HashSet<int> best = null;

                // The first clique from GetCliques is kept, later cliques of the same size are
                // merged into it, and the first clique of a different size ends the search.
                // Example: cliques {0,1,2}, {1,2,3}, {0,4} give best {0,1,2,3}, and the loop stops
                // at {0,4}.
                foreach (HashSet<int> indices in BronKerbosch.GetCliques(adj))
                {
                    if (best == null) { best = indices; }
                    else if (indices.Count == best.Count) { best = new HashSet<int>(best.Union(indices)); }
                    else if (1 < indices.Count) { break; }
                    else { break; }
                }

                // Maps the chosen matrix indices back to the active node monitors they were built
                // from.
                IContingentNodeMonitor[] subjects = best.Select(e => anodes[e]).ToArray();

                Trace(Verbose, "M4749-02: contingent clique found: " + subjects.Select(e => e.Subject).ToSeparatorList());

                /* done */
                return subjects;
            }
            else
            {
                // With zero or one active node no trust check is made and the active nodes are
                // returned as they are.
                return anodes;
            }
        }

    }
}
