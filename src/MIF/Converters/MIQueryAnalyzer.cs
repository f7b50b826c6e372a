/*
 * Wraps an MIQuery and derives views of it: segment names, their count and path text, fetch and
 * offset values, and a query over the remaining path.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MIF.Data;
using static Common.StringExtensions;

namespace MIF.Converters
{
    public class MIQueryAnalyzer
    {
        public IEnumerable<string> Names => Segments.Select(s => s.Name);

        public int NumberOfSegments => Segments.Count();

        public string Path => Names.ToPath();

        public MIQuery Query { get; }

        /// <summary>
        /// A null query path reads as no segments, so Names is empty and NumberOfSegments is 0.
        /// </summary>
        public IEnumerable<MISegment> Segments => Query.Path ?? new List<MISegment>() ;

        /// <summary>
        /// A fetch of 0 means no limit and becomes Int32.MaxValue.
        /// </summary>
        public int Fetch => Query.Fetch == 0 ? Int32.MaxValue : Query.Fetch;

        public int Offset => Query.Offset == 0 ? 0 : Query.Offset;

        public MIQueryAnalyzer(MIQuery query)
        {
            Query = query ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// Drops the first segment; for example, segments [a, b, c] give a query over [b, c].
        /// </summary>
        public MIQuery CreateNestedQuery() => new MIQuery(Segments.Skip(1));
    }
}
