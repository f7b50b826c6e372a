/*
 * Decides whether two buckets denote the same expression after stripping any labeled-expression
 * wrappers from both sides. Query columns match on alias and name, and aggregate functions match
 * on name plus a recursive comparison of their arguments. Any other pair yields false, and a pair
 * of the same unsupported type also logs a restraint message.
 */
using SOLDATRA.Language;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Queries;
using SOLDATRA.LogicalSchema;
using Common;

namespace SOLDATRA.Language
{
    internal static class BucketComparer
    {
        public static bool IsExpressionEquivalent(this Bucket left, Bucket right)
        {
            var result = false;
            // simplify left and right if they are labeled expressions
            //
            left = Simplify(left);
            right = Simplify(right);

            //
            // compare using column alias + column name
            //
            IQueryColumn col;
            IQueryColumn lnq;
            if ((col = left as IQueryColumn) != null
                && (lnq = right as IQueryColumn) != null)
            {
                result = col.Alias == lnq.Alias && col.Name == lnq.Name;
            }
            else
            {
                //
                // compare using name + argument
                //
                AggregateFunction f, fn;
                if ((f = left as AggregateFunction) != null
                    && (fn = right as AggregateFunction) != null)
                {
                    // The recursion means SUM(a.x) matches SUM(a.x) only when both arguments
                    // reduce to query columns with alias a and name x.
                    result = f.Name == fn.Name
                        && IsExpressionEquivalent(f.Argument, fn.Argument);
                }
                else
                {
                    if (left.GetType() == right.GetType())
                        Log.Restraint(
                            "R4201-10: bucket compare ([{0}], [{1}]) was not supported.",
                            left.GetType().Name,
                            right.GetType().Name);
                }
            }
            return result;
        }

        private static Bucket Simplify(Bucket argument)
        {
            Bucket result;
            var lx = argument as LabeledExpression;
            // Labels are unwrapped repeatedly, so a label around a label reduces to the innermost
            // item.
            if (lx != null) result = Simplify(lx.Item);
            else result = argument;
            return result;
        }
    }
}
