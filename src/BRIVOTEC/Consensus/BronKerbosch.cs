/*
 * Enumerates the maximal cliques of a graph stored as a square sparse matrix. Vertices are row
 * indices, and an edge from v to j exists when entry (v, j) is nonzero. GetCliques seeds the
 * recursion with every vertex as a candidate. GetCliquesRecurse extends the growing clique and
 * yields each maximal one lazily. GetCliqueRelaxed merges all cliques tied for the largest size
 * into one set.
 */
using System.Collections.Generic;
using System.Linq;

namespace BRIVOTEC.Consensus
{
    /// <summary>
    /// Describes the Bron-Kerbosch algorithm for graph clique search algorithms.
    /// </summary>
    public class BronKerbosch
    {
        /// <summary>
        /// Gets the cliques present in a graph.
        /// </summary>
        /// <param name="graph">The graph.</param>
        /// <returns></returns>
        public static IEnumerable<HashSet<int>> GetCliques(Common.SparseMatrix<int> graph)
        {
            var r = new NodeSet();
            // Every row index from 0 to RowCount-1 starts as a candidate; with zero rows the
            // recursion yields a single empty clique.
            var p = new NodeSet(Enumerable.Range(0, graph.RowCount));
            var x = new NodeSet();
            return GetCliquesRecurse(graph, r, p, x);
        }

        public static HashSet<int> GetCliqueRelaxed(Common.SparseMatrix<int> graph)
        {
            var allcliques = GetCliques(graph);
            // Sorting enumerates every clique before the first one is examined.
            var orderedcliques = allcliques.OrderByDescending(c => c.Count);
            HashSet<int> cliquerelaxed = null;
            foreach (var cx in orderedcliques)
            {
                if (cliquerelaxed == null)
                {
                    cliquerelaxed = cx;
                }
                else
                {
                    if (cx.Count == cliquerelaxed.Count)
                    {
                        // Example: cliques {0,1,2}, {2,3,4} and {4,5} give {0,1,2,3,4}, and the
                        // loop stops at the size-2 clique.
                        cliquerelaxed = new HashSet<int>(cliquerelaxed.Union(cx));
                    }
                    else
                    {
                        // found relaxed organization
                        break;
                    }
                }
            }
            return cliquerelaxed;
        }

        /// <summary>
        /// Describes a node set.
        /// </summary>
        private class NodeSet : HashSet<int>
        {
            public NodeSet()
            {
            }

            public NodeSet(IEnumerable<int> a)
                : base(a)
            {
            }
        }

        /// <summary>
        /// Gets the cliques recurse.
        /// </summary>
        /// <remarks>
        /// This is a fairly standard implementation.
        /// https://en.wikipedia.org/wiki/Bron%E2%80%93Kerbosch_algorithm
        /// </remarks>
        /// <param name="graph">The graph.</param>
        /// <param name="r">The r.</param>
        /// <param name="p">The p.</param>
        /// <param name="x">The x.</param>
        /// <returns></returns>
        private static IEnumerable<HashSet<int>> GetCliquesRecurse(
            Common.SparseMatrix<int> graph,
            IEnumerable<int> r, NodeSet p, NodeSet x
        )
        {
            // A clique is reported only when no candidate in p can extend it and no excluded
            // vertex in x could either, which makes it maximal.
            if (!p.Any())
            {
                if (!x.Any())
                {
                    yield return new NodeSet(r);
                }
            }
            // Loops over a copy because p is modified inside the loop, and removing from a HashSet
            // while enumerating it would throw.
            foreach (int v in new NodeSet(p))
            {
                var rv = r.Concat(new int[] { v });
                var pv = new NodeSet(p.Intersect(GetDirectNeighbours(graph, v)));
                var xv = new NodeSet(x.Intersect(GetDirectNeighbours(graph, v)));
                foreach (var cc in GetCliquesRecurse(graph, rv, pv, xv))
                {
                    yield return cc;
                }
                // Moving v from the candidates to the excluded set stops later siblings from
                // producing cliques that contain v again.
                p.Remove(v);
                x.Add(v);
            }
        }

        /// <summary>
        /// Reads only row v of the matrix and skips the diagonal, so self-loops never count as
        /// neighbours.
        /// </summary>
        private static IEnumerable<int> GetDirectNeighbours(Common.SparseMatrix<int> graph, int v)
        {
            int ns = graph.RowCount;
            for (int j = 0; j < ns; j++)
            {
                if ((v != j) & (graph.Get(v, j) != 0))
                {
                    yield return j;
                }
            }
        }
    }
}
