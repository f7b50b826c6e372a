/*
 * Computes per-node statistics on how consensus keys score against a node, merges many nodes'
 * summaries into a three-table DataSet, and renders that DataSet as an SVG flower.
 * ComputeStatistics buckets each key's score into slots 1/1024 wide and keeps a running average.
 * MergeConsensusStatistics, or its untyped twin, lays the summaries out as Node rows, a
 * Distribution table with one N<id> count column per node, and a single Summary row. FlowerBuilder
 * reads those tables by name and draws one petal per node, sized by the node's share of all keys,
 * with a bar for each of its slot counts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

using Common;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;



namespace BRIVOTEC.Consensus.Statistics
{
    /// <summary>
    /// Typed form of the three tables the merge fills. Its table and column names match the ones
    /// FlowerBuilder looks up, so output from either merge can be drawn.
    /// </summary>
    public class ConsensusStatisticsDataSet : DataSet
    {
        public NodeTable Nodes { get; }
        public DistributionTable Distribution { get; }
        public SummaryTable Summary { get; }

        public ConsensusStatisticsDataSet() : base("ConsensusStatistics")
        {
            Nodes = new NodeTable();
            Tables.Add(Nodes);

            Distribution = new DistributionTable();
            Tables.Add(Distribution);

            Summary = new SummaryTable();
            Tables.Add(Summary);
        }

        public class NodeTable : DataTable
        {
            public DataColumn ID { get; }
            public DataColumn Address { get; }
            public NodeTable() : base("Node")
            {
                ID = Columns.Add("ID", typeof(int)); // node primary key
                Address = Columns.Add("Address", typeof(string));
                Columns.Add("AffinityAverage", typeof(double));
                Columns.Add("NumberOfKeys", typeof(int));
                PrimaryKey = new DataColumn[] { ID };
            }
        }

        public class DistributionTable : DataTable
        {
            public DataColumn Slot { get; }
            public DistributionTable() : base("Distribution")
            {
                Slot = Columns.Add("Slot", typeof(double)); // primary key
                PrimaryKey = new DataColumn[] { Slot };
                // n dynamic columns: N<id> : int, where id is node primary key
            }
        }

        public class SummaryTable : DataTable
        {
            public SummaryTable() : base("Summary")
            {
                // always one row
                Columns.Add("NumberOfNodes", typeof(int));
                Columns.Add("AffinityAverage", typeof(double));
                Columns.Add("FirstSlot", typeof(double));
                Columns.Add("LastSlot", typeof(double));
                Columns.Add("IntervalQuotient", typeof(int));
            }
        }

    }

    /// <summary>
    /// Draws the merged statistics as an SVG. Each node gets a wedge of the full circle in
    /// proportion to its key count and an axis line through the wedge centre from radius min to
    /// max. Along that axis it gets one bar for each Distribution slot where the node has keys.
    /// </summary>
    class FlowerBuilder
    {
        public DataSet Source { get; set; }

        protected const string SVG = "http://www.w3.org/2000/svg";

        protected int NumberOfNodes => (int)Summary["NumberOfNodes"];
        /// <summary>
        /// Tables are looked up by name, so the DataSet must contain Node, Distribution and
        /// Summary, and Summary must have a row 0.
        /// </summary>
        protected DataRowCollection Nodes => Source.Tables["Node"].Rows;
        protected DataRowCollection Distribution => Source.Tables["Distribution"].Rows;
        protected DataRow Summary => Source.Tables["Summary"].Rows[0];

        private void Trace(string message)
        {
            Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
        }

        public void GenerateSvg(in Stream result)
        {
            bool limits = false;

            double start = 00; // start theta
            double end = 6.283185307179586; // Math.PI * 2

            double max = 50; // max R
            double min = 10; // min R

            // Writes straight to the caller's stream. Disposing the writer at the end of the using
            // block flushes it, and the default settings leave the stream itself open.
            var w = XmlWriter.Create(result, new XmlWriterSettings { Indent = true });
            using (w)
            {

                // Sum of all nodes' keys. Each wedge angle is that node's fraction of this total
                // times 2π.
                int total = Nodes.OfType<DataRow>().Sum(r => (int)r["NumberOfKeys"]);

                double firstk = (double)Summary["FirstSlot"];
                double lastk = (double)Summary["LastSlot"];

                int quotient = (int)Summary["IntervalQuotient"];

                double width = 120;
                double height = 120;

                w.WriteStartElement("svg", SVG);
                w.WriteAttributeString("width", width.ToString());
                w.WriteAttributeString("height", height.ToString());
                w.WriteAttributeString("viewbox", "0 0 600 600");

                // <style>
                w.WriteStartElement("style");
                w.WriteString(@"
                    .axis { stroke: lightgray; stroke-width: 0.2; }
                    .limit { stroke: white; stroke-width: 0.2; fill: transparent; }
                    .blue { stroke: lightblue; stroke-width: 0.2; fill: transparent; }
                    .bar { stroke: blue; stroke-width: 0.2; fill: blue; }
                    ");
                w.WriteEndElement();
                // </style>
                w.WriteStartElement("g");
                // Moves the origin to the centre of the 120 by 120 canvas, so the polar
                // coordinates below are centred on it.
                w.WriteAttributeString("transform", "translate(" + (width / 2).ToString() + "," + (height / 2).ToString() + ")");

                if (limits)
                {
                    w.WriteStartElement("circle");
                    w.WriteAttributeString("class", "limit");
                    w.WriteAttributeString("cx", "0");
                    w.WriteAttributeString("cy", "0");
                    w.WriteAttributeString("r", min.ToString());
                    w.WriteEndElement();
                }

                if (limits)
                {
                    w.WriteStartElement("circle");
                    w.WriteAttributeString("class", "limit");
                    w.WriteAttributeString("cx", "0");
                    w.WriteAttributeString("cy", "0");
                    w.WriteAttributeString("r", max.ToString());
                    w.WriteEndElement();
                }

                // start advances by each wedge, so the wedges follow Node row order around the
                // circle. Example: total 100 and k 25 give d = π/2 and a centre angle a = start +
                // π/4.
                foreach (DataRow row in Nodes)
                {
                    int k = (int)row["NumberOfKeys"];
                    double d = (end * k) / total;

                    int id = (int)row["ID"];

                    double m = d / 2;
                    double a = start + m;

                    if (limits)
                    {
                        w.WriteStartElement("line");
                        w.WriteAttributeString("class", "limit");
                        w.WriteAttributeString("x1", (min * Math.Cos(start)).ToString(CultureInfo.InvariantCulture));
                        w.WriteAttributeString("y1", (min * Math.Sin(start)).ToString(CultureInfo.InvariantCulture));
                        w.WriteAttributeString("x2", (max * Math.Cos(start)).ToString(CultureInfo.InvariantCulture));
                        w.WriteAttributeString("y2", (max * Math.Sin(start)).ToString(CultureInfo.InvariantCulture));
                        w.WriteEndElement();
                    }

                    // Point on the inner radius at the wedge centre; the bars are drawn relative
                    // to it.
                    double ax = min * Math.Cos(a);
                    double ay = min * Math.Sin(a);

                    // axis
                    w.WriteStartElement("line");
                    w.WriteAttributeString("class", "axis");
                    w.WriteAttributeString("x1", ax.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("y1", ay.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("x2", (max * Math.Cos(a)).ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("y2", (max * Math.Sin(a)).ToString(CultureInfo.InvariantCulture));
                    w.WriteEndElement();

                    // key map from k to length [0..max-min]
                    double dk = lastk - firstk;
                    double dkq = quotient * dk;

                    double rr = max - min;
                    // qr scales a slot's distance from FirstSlot into [0, max - min]. Example:
                    // slots from 0.25 to 0.75 give dk = 0.5 and qr = 80, so slot 0.5 lands at x =
                    // 20.
                    double qr = rr / dk;
                    double qm = 0.69 * rr / dkq;

                    double arm = m * min;
                    double arx = m * max;
                    double arc = arm + ((arx - arm) / 2);
                    // Bar half-height per key is four times the half-wedge arc length at radius
                    // max, divided by the node's key count. Example: m = π/4 gives arx ≈ 39.27,
                    // and k = 25 gives a half-height of about 6.28 per key. A slot with 2 keys
                    // then draws a bar from y ≈ -12.57 to 12.57.
                    double heightk = (4 * arx) / k;

                    w.WriteStartElement("g");
                    // Inside this group the x axis points outward along the wedge centre, so bar x
                    // values are radial distances from the inner radius.
                    // FormattableString.Invariant keeps '.' as the decimal separator.
                    w.WriteAttributeString("transform", FormattableString.Invariant($" translate({ax}, {ay}) rotate({rad2deg(a)})"));
                    foreach (DataRow kr in Distribution)
                    {
                        double slot = (double)kr["Slot"];
                        // Cells for slots where this node had no bucket hold DBNull, so the
                        // pattern test skips them. The column name N<id> works because the merge
                        // gives the node with row ID i the distribution column Ni.
                        if (kr["N" + id.ToString()] is int kk)
                        {
                            double x = (slot - firstk) * qr;
                            double h = kk * heightk;
                            w.WriteStartElement("rect");
                            w.WriteAttributeString("class", "bar");
                            w.WriteAttributeString("x", x.ToString(CultureInfo.InvariantCulture));
                            w.WriteAttributeString("y", (-h).ToString(CultureInfo.InvariantCulture));
                            w.WriteAttributeString("width", qm.ToString(CultureInfo.InvariantCulture));
                            w.WriteAttributeString("height", (2 * h).ToString(CultureInfo.InvariantCulture));
                            w.WriteEndElement();
                        }
                    }
                    w.WriteEndElement();

                    start += d;
                }

                w.WriteEndElement();
                w.WriteEndElement();
            }
        }

        /// <summary>
        /// SVG rotate takes degrees; for example, π/2 gives 90.
        /// </summary>
        private double rad2deg(double daxis)
        {
            return (180 * daxis) / Math.PI;
        }

    }

    /// <summary>
    /// Builds a node's summary from its own keys, scoring each key against the node's address and
    /// routing.
    /// </summary>
    internal static class StatisticsComputer
    {
        public static StatisticsSummary ComputeStatistics(this ConsensusNode node)
        {
            StatisticsSummary result;
            SortedList<double, long> buckets = new SortedList<double, long>();

            double affinityaverage = 0;
            long n = 0;

            const int interval = 1024; // static for all

            result = new StatisticsSummary();
            result.ContingentName = node.ContingentName;
            result.Timestamp = UniqueTimeSource.GetUniqueTime();
            result.Address = node.Address.BAddress;

            foreach (var key in node.Urn.Keys)
            {
                var candidate = ConsensusCycleOperations.GetCandidate(node.Address, node.Routing, key);

                // Rounds the score down to a multiple of 1/1024: 0.7 * 1024 = 716.8 floors to 716,
                // giving slot 0.69921875. Every node uses the same formula, so equal slots are
                // bit-identical and match in the merged table's primary-key lookup.
                var d = Math.Floor(candidate.Score * interval) / interval;
                // TryGetValue leaves v at 0 for a new slot, so a slot's first key sets its count
                // to 1.
                buckets.TryGetValue(d, out var v);
                buckets[d] = v + 1;
                // Running mean, so no sum has to be kept. Example: affinityaverage = 0.5, n = 1, score 0.7
                // gives 0.6.
                affinityaverage = (n * affinityaverage + candidate.Score) / (n + 1);
                n += 1;
            }

            result.IsDisabled = node.IsDisabled;
            // A node with no keys reports a maximum of 0.
            result.MaximumNumberOfKeys = buckets.Values.DefaultIfEmpty().Max();
            result.TotalNumberOfKeys = node.Urn.Count;
            result.AffinityAverage = affinityaverage;
            // The slot resolution is carried along so the drawing can derive bar widths from it.
            result.IntervalQuotient = interval;

            result.Buckets = buckets.Select(pair => new StatisticsBucket { Affinity = pair.Key, NumberOfKeys = pair.Value }).ToArray();

            return result;
        }
    }

    public static class StatisticsConverter
    {
        /// <summary>
        /// Summaries are ordered by Base32 address, so a given set of nodes always gets IDs 1..n in
        /// the same order. Each node's ID equals the number in its distribution column name
        /// N&lt;ID&gt;, because both loops count the same way over the same array.
        /// </summary>
        public static ConsensusStatisticsDataSet MergeConsensusStatistics(IEnumerable<StatisticsSummary> argument)
        {
            ConsensusStatisticsDataSet result;

            double affinityaverage = 0;

            double firstslot, lastslot;
            int intervalquotient = 0;
            firstslot = double.MaxValue;
            lastslot = double.MinValue;

            var dss = argument.OrderBy(a => a.Address.ToBase32()).ToArray();
            int n = dss.Length;

            result = new ConsensusStatisticsDataSet();
            var nodetable = result.Nodes;
            int nx = 0;
            foreach (var ds in dss)
            {
                var row = nodetable.NewRow();
                row[nodetable.ID] = ++nx; // unique row id
                // Requires the Base32 form of each address to have at least 8 characters, since
                // Substring throws otherwise.
                row[nodetable.Address] = ds.Address.ToBase32().Substring(0, 8);
                row["AffinityAverage"] = ds.AffinityAverage;
                row["NumberOfKeys"] = ds.TotalNumberOfKeys;
                affinityaverage += ds.AffinityAverage;
                nodetable.Rows.Add(row);
            }
            // A plain mean of the node averages, not weighted by key count. With no summaries it
            // becomes 0/0, which is NaN for double, and FirstSlot and LastSlot keep their MaxValue
            // and MinValue starting values.
            affinityaverage /= n;

            var disttable = result.Distribution;
            nx = 0;
            foreach (var ds in dss)
            {
                nx++;
                string columnname = "N" + nx.ToString(); // N<nx>
                var col = disttable.Columns.Add(columnname, typeof(int));
                // The summary keeps the largest IntervalQuotient among the nodes.
                if (intervalquotient < ds.IntervalQuotient) intervalquotient = ds.IntervalQuotient;
                foreach (var bucket in ds.Buckets)
                {
                    double k = bucket.Affinity;
                    if (k < firstslot) firstslot = k;
                    if (lastslot < k) lastslot = k;

                    // Find searches by the Slot primary key, so every node's count for the same
                    // slot lands in one row. Other nodes' cells in a newly added row stay DBNull.
                    var row = disttable.Rows.Find(k);
                    if (row != null)
                    {
                        row[col] = bucket.NumberOfKeys;
                    }
                    else
                    {
                        var r = disttable.NewRow();
                        r[disttable.Slot] = k;
                        r[col] = bucket.NumberOfKeys;
                        disttable.Rows.Add(r);
                    }
                }
            }

            // Marks all added and modified rows as unchanged.
            disttable.AcceptChanges();

            // one row
            var summaryrow = result.Summary.NewRow();
            summaryrow["NumberOfNodes"] = n;
            summaryrow["AffinityAverage"] = affinityaverage;
            summaryrow["FirstSlot"] = firstslot;
            summaryrow["LastSlot"] = lastslot;
            summaryrow["IntervalQuotient"] = intervalquotient;
            result.Summary.Rows.Add(summaryrow);

            return result;
        }

        // tables: node, distribution, summary
        public static void ConvertConsensusStatisticsToFlower(Stream destination, DataSet dset)
        {
            var builder = new FlowerBuilder { Source = dset };

            builder.GenerateSvg(destination);
        }


        // tables: node, distribution, summary

        public static DataSet MergeConsensusStatisticsUntyped(IEnumerable<StatisticsSummary> argument)
        {
            DataSet result;
            DataTable nodetable, disttable, summarytable;
            DataColumn nodeid, address, slotcolumn;
            double affinityaverage = 0;

            double firstslot, lastslot;
            int intervalquotient = 0;
            firstslot = double.MaxValue;
            lastslot = double.MinValue;

            var dss = argument.OrderBy(a => a.Address.ToBase32()).ToArray();
            int n = dss.Length;

            result = new DataSet("ConsensusStatistics");

            nodetable = new DataTable("Node");

            disttable = new DataTable("Distribution");

            summarytable = new DataTable("Summary");
            summarytable.Columns.Add("NumberOfNodes", typeof(int));
            summarytable.Columns.Add("AffinityAverage", typeof(double));
            summarytable.Columns.Add("FirstSlot", typeof(double));
            summarytable.Columns.Add("LastSlot", typeof(double));
            summarytable.Columns.Add("IntervalQuotient", typeof(int));

            result.Tables.Add(nodetable);
            result.Tables.Add(disttable);
            result.Tables.Add(summarytable);

            nodeid = nodetable.Columns.Add("ID", typeof(int));
            address = nodetable.Columns.Add("Address", typeof(string));
            nodetable.Columns.Add("AffinityAverage", typeof(double));
            nodetable.Columns.Add("NumberOfKeys", typeof(int));

            nodetable.PrimaryKey = new DataColumn[] { nodeid };

            int nx = 0;
            foreach (var ds in dss)
            {
                var row = nodetable.NewRow();
                row[nodeid] = ++nx; // unique row id
                row[address] = ds.Address.ToBase32().Substring(0, 8);
                row["AffinityAverage"] = ds.AffinityAverage;
                row["NumberOfKeys"] = ds.TotalNumberOfKeys;
                affinityaverage += ds.AffinityAverage;
                nodetable.Rows.Add(row);
            }
            affinityaverage /= n;

            // The Slot column and its primary key are set before any count column is added, so
            // Rows.Find works in the loop below.
            slotcolumn = disttable.Columns.Add("Slot", typeof(double));

            disttable.PrimaryKey = new DataColumn[] { slotcolumn };

            // share n distinct columns
            nx = 0;
            foreach (var ds in dss)
            {
                nx++;
                string columnname = "N" + nx.ToString(); // N<nx>
                var col = disttable.Columns.Add(columnname, typeof(int));
                if (intervalquotient < ds.IntervalQuotient) intervalquotient = ds.IntervalQuotient;
                foreach (var bucket in ds.Buckets)
                {
                    double k = bucket.Affinity;
                    if(k < firstslot) firstslot = k;
                    if (lastslot < k) lastslot = k;

                    var row = disttable.Rows.Find(k);
                    if (row != null)
                    {
                        row[col] = bucket.NumberOfKeys;
                    }
                    else
                    {
                        var r = disttable.NewRow();
                        r[slotcolumn] = k;
                        r[col] = bucket.NumberOfKeys;
                        disttable.Rows.Add(r);
                    }
                }
            }

            disttable.AcceptChanges();

            // one row
            var summaryrow = summarytable.NewRow();
            summaryrow["NumberOfNodes"] = n;
            summaryrow["AffinityAverage"] = affinityaverage;
            summaryrow["FirstSlot"] = firstslot;
            summaryrow["LastSlot"] = lastslot;
            summaryrow["IntervalQuotient"] = intervalquotient;
            summarytable.Rows.Add(summaryrow);

            return result;
        }

    }
}
