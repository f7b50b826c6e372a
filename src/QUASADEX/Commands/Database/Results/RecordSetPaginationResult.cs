/*
 * Metadata for a paged record query: the returned window (Skip, Top), the overall Total, the
 * column headers, and flags for whether filtering or sorting applied.
 */
using QUASADEX.Attributes;
using System.Collections.Generic;

namespace QUASADEX.Commands.Database.Results
{
    public class ColumnHeaderDescriptor
    {
        public string Label;
        public string Key;
        public bool Sortable;
    }

    [HtmlConverter("DatabaseToHtmlConverter")]
    public class RecordSetPaginationResult
    {
        public int Skip;
        public int Top;
        public int Total;
        public List<ColumnHeaderDescriptor> Columns;
        public bool IsFiltered;
        public bool IsSorted;
    }
}
