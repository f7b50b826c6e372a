/*
 * Extension methods that walk a bucket tree and derive lists from it. GetSelfAndDescendants is the
 * shared traversal: a lazy depth-first pre-order walk through IBucketContainer children.
 * GetQueryColumns and the tree listing build on it. FindFieldId matches a bucket against a list
 * through IsExpressionEquivalent. SelectIncludeableSubQueryRelations recurses through conditions,
 * subquery relations and subquery statements to collect the relations marked for nested iteration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLDATRA.Language.Queries;
using SOLDATRA.LogicalSchema;
using SOLDATRA.Language.Expressions;
using SOLDATRA.Language.Queries.Conditions;
using SOLDATRA.Exceptions;
using Common;
using SOLDATRA.Extensions;
using SOLDATRA.PhysicalSchema;
using SOLDATRA.Language.Statements.Abstract;
using SOLDATRA.Language.Relations.Abstract;
using SOLDATRA.Language.Relations;
using SOLDATRA.Language.Abstract;

namespace SOLDATRA.Language
{
    internal static class BucketOperations
    {
        /// <summary>
        /// Recursively select a list consisting of the current element
        /// and its descending children.
        /// </summary>
        public static IEnumerable<Bucket> GetSelfAndDescendants(this Bucket argument)
        {
            // The node comes before its children, so the order is pre-order, and a leaf yields
            // only itself.
            yield return argument;
            var container = argument as IBucketContainer;
            if (container != null)
            {
                foreach (var item in container.GetDescendants())
                {
                    // Each child is expanded recursively, so the whole subtree is reached; being
                    // lazy, the walk reruns every time the result is enumerated.
                    foreach (var nested in GetSelfAndDescendants(item))
                        yield return nested;
                }
            }
        }

        public static IEnumerable<SubQueryRelation> SelectIncludeableSubQueryRelations(this Bucket argument)
        {
            // special case
            var condition = argument as AllCondition;
            // Inside an AllCondition only subquery relations are searched; other relation kinds
            // are skipped.
            if (condition != null)
            {
                foreach (var relation in condition.Relations)
                {
                    var sqr = relation as SubQueryRelation;
                    if (sqr != null)
                    {
                        foreach (var xjoin in SelectIncludeableSubQueryRelations(sqr))
                            yield return xjoin;
                    }
                }
            }
            else
            {
                // normal cases
                var sqr = argument as SubQueryRelation;
                if (sqr != null)
                {
                    var queryTail = sqr.Query;
                    var subquery = queryTail as SubQueryStatement;
                    if (subquery != null)
                    {
                        // Relations found inside the subquery are yielded before this one, so
                        // inner relations precede outer ones.
                        foreach (var xjoin in SelectIncludeableSubQueryRelations(subquery))
                            yield return xjoin;
                        // The relation itself is included only when its subquery statement reports
                        // that it takes part in nested iteration.
                        if (subquery.MakePartOfNestedIteration())
                            yield return sqr;
                    }
                }
                else
                {
                    var subquery = argument as SubQueryStatement;
                    if (subquery != null)
                    {
                        // A subquery statement is searched through its condition, which leads back
                        // into the AllCondition or relation cases.
                        foreach (var xjoin in SelectIncludeableSubQueryRelations(subquery.Condition))
                            yield return xjoin;
                    }
                }
            }
        }

        /// <summary>
        /// Evaluate forest and select a list of distinct query columns.
        /// </summary>
        public static IEnumerable<Bucket> GetQueryColumns(this Bucket argument)
        {
            // The HashSet drops duplicates, so a column that occurs several times in the tree is
            // returned once, in no guaranteed order.
            var queryColumns = new HashSet<QueryColumn>();
            foreach (var bucket in GetSelfAndDescendants(argument))
            {
                var t = bucket as QueryColumn;
                if (t != null) queryColumns.Add(t);
            }
            return queryColumns;
        }

        public static IEnumerable<Bucket> GetQueryColumns(this IEnumerable<Bucket> argument)
        {
            var queryColumns = new HashSet<QueryColumn>();
            // Every tree in the sequence is walked, and a column shared by two trees is still
            // returned once.
            foreach (var bucket in argument.SelectMany(bucket => GetSelfAndDescendants(bucket)))
            {
                var t = bucket as QueryColumn;
                if (t != null) queryColumns.Add(t);
            }
            return queryColumns;
        }

        /// <summary>
        /// Iterate over external iterator to find a bucket.
        /// </summary>
        public static int FindFieldId(this IEnumerable<Bucket> list, Bucket argument, bool failifnot = true)
        {
            // The id is one-based so that 0 can mean not found; a match at index 2, the third
            // item, gives 3.
            var index = 0;
            var result = 0;
            foreach (var item in list)
            {
                if (item.IsExpressionEquivalent(argument))
                {
                    result = 1 + index;
                    break;
                }
                index++;
            }
            // When failifnot is false, a miss returns 0 instead of throwing, so callers must test
            // for 0.
            if (result == 0 && failifnot)
                throw new ArgumentException("E4212-02: bucket " + argument.ToSQL() + " was not found.");
            return result;
        }

        #region Debug

        public static T WithPosition<T>(this T bucket, ISQLParserContext reader) where T : Bucket
        {
            // Only the start position is taken from the reader; EndPosition is left as it was.
            bucket.StartPosition = reader.Location;
            return bucket;
        }

        public static string ToDebugListing(this Bucket argument)
        {
            var result = new StringBuilder();
            foreach (var b in argument.GetSelfAndDescendants())
            {
                result.AppendFormat("  [{0,-30}] {1,-20} {2}",
                    b.GetType().Name,
                    b.BucketDataType?.TypeName ?? "(undefined)", b.ToSQL());
                result.AppendLine();
            }
            return result.ToString();
        }

        public static string ToDebugListing(this IEnumerable<Bucket> buckets)
        {
            var result = new StringBuilder();
            foreach (var b in buckets)
            {
                // Unlike the tree listing, this does not descend into children and quotes the type
                // name as an SQL identifier.
                result.AppendFormat("  {0,-30} {1,-23} {2}",
                    b.GetType().Name.SQLIDQuote(),
                    b.BucketDataType?.TypeName ?? "(undefined)", b.ToSQL());
                result.AppendLine();
            }
            return result.ToString();
        }

        #endregion

    }
}
