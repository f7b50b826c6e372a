/*
 * Pairs an ordering value, which is a bucket with its sort order, with a field id, and rewrites
 * itself by writing that ordering value.
 */
using SOLDATRA.Extensions;
using SOLDATRA.Language;
using SOLDATRA.Language.DQL;

namespace SOLDATRA.LogicalSchema
{
    public class SortColumn : ISQLRewriteElement
    {
        internal OrderingValue Value { get; private set; }
        /// <summary>
        /// Order is read through Value on every access, so it always matches the stored ordering
        /// value.
        /// </summary>
        public SortOrder Order { get { return Value.Order; } }

        public int FieldID { get; private set; }

        internal SortColumn(OrderingValue value, int fieldid)
        {
            this.Value = value;
            this.FieldID = fieldid;
        }

        internal SortColumn(Bucket value, SortOrder order, int fieldid)
            : this(new OrderingValue(value, order), fieldid)
        {
        }

        void ISQLRewriteElement.GetReparseableString(IRewriteContext sb)
        {
            sb.Write(this.Value);
        }
    }
}
