  using System;
  using System.Linq;
  using SOLDATRA.Interfaces;
  using SOLDATRA.Language;
  using SOLDATRA.LogicalSchema;
  using SOLDATRA.LogicalSchema.Operators;

  #pragma warning disable 1591  // disable missing comment warnings

  namespace SOLDATRA.QueryPlanning
  {
      // Argument kinds are used to tag IArgument objects [in context of query predicate processing, the
      // IArgument object is an ILogicalOperator]. The tags are used in plan generation to match operators
      // against particular indexes available (a few winning candidates may then be subject to verification
      // against cost models, etc).
      public abstract class ArgumentKind
      {
          public virtual double SelectivityFactory { get { return 0.0; } }

          public override string ToString()
          {
              return this.GetType().Name;
          }


          /// <summary>
          /// Returning false means the kind cannot pick a cursor direction; the base logs a
          /// warning.
          /// </summary>
          public virtual bool GetCursorDirection(ref CursorDirection already, SortOrder order)
          {
              Common.Log.Warning("[ArgumentKind] class [{0}] does not play [GetCursorDirection].", this.GetType().Name);
              return false;
          }

          // Only called on BoundArgument classes (upper|lower _inclusive_ and _exclusive_ types)
          public virtual IOperator GetBoundaryOperator(IOperator sop)
          {
              return null;
          }
      }

      // Base class for argument kinds that can be used to implement index searches
      public abstract class SearchArgumentKind : ArgumentKind
      {
          /// <summary>
          /// Search kinds must override this; only BoundArgument and KeyArgument do here.
          /// </summary>
          public override IOperator GetBoundaryOperator(IOperator sop)
          {
              throw new NotImplementedException("E2138-04: search argument [" + this + "] does not implement [GetBoundaryOperator].");
          }
      }

      // BoundArgument are used to mark operators that represent bounding searches, like:
      //       BETWEEN lower AND upper
      // and can occur when two comparisons against the same column, one matching a $LOWERBOUND$
      // aggregate and the other a corresponding $UPPERBOUND$ aggregate
      public abstract class BoundArgument : SearchArgumentKind
      {
          protected abstract SortOrder CompatibleSortOrder { get; }

          /// <summary>
          /// Fixed selectivity weight for any bounded search, between no match and KeyArgument's
          /// 1.0.
          /// </summary>
          public override double SelectivityFactory { get { return 0.36787944117144233; } }

          /// <summary>
          /// A bound keeps the forward direction only when the index order matches its compatible
          /// order; otherwise it needs a backward cursor.
          /// </summary>
          public override bool GetCursorDirection(ref CursorDirection already, SortOrder order)
          {
              // for a ASC order, LowerXXXArgument implies a BiDirectional iterator or Forward
              // but not Backward
              CursorDirection want = order != this.CompatibleSortOrder
                  ? CursorDirection.Backward
                  : CursorDirection.Forward;

              // Two bounds that want opposite directions cannot share one cursor.
              if (CursorDirection.none != already)
              {
                  // F then B => invalid
                  // B then F  => invalid
                  if (already != want)
                      return false;
              }

              // F then F  => F
              // B then B => B
              already = want;
              return true;
          }

          // Return compatible search operator for the boundary operator
          // Example: boundary operator of > (composed from LowerBoundArgument)
          //          means the search operator must be >= to include boundary match
          public override IOperator GetBoundaryOperator(IOperator op)
          {
              if (op is CompareGreaterOperator)
              {
                  return new CompareGreaterEqualOperator();
              }
              else if (op is CompareGreaterEqualOperator)
              {
                  return op;
              }
              else if (op is CompareLessEqualOperator)
              {
                  return op;
              }
              else if (op is CompareLessOperator)
              {
                  return new CompareLessEqualOperator();
              }
              else
              {
                  // Only the four ordering comparisons are valid boundaries.
                  throw new InvalidOperationException("E2138-05: unexpected boundary operator [" + op + "].");
              }
          }
      }

      // KeyArgument are used to mark operators that match an entire index key, which doesn't appear to be
      // an actual usage scenario for this database, but is implemented anyway since this argument kind
      // participates in the cost model as an index that doesn't require a data page fetch and takes precedence
      // over all other serach arguments.
      public class KeyArgument : SearchArgumentKind
      {
          public override double SelectivityFactory { get { return 1.0; } }

          public override bool GetCursorDirection(ref CursorDirection already, SortOrder order)
          {
              // Leaves the direction unchanged.
              return true; // key search gives a match for any index order
          }

          /// <summary>
          /// An exact key search needs no widening.
          /// </summary>
          public override IOperator GetBoundaryOperator(IOperator sop) => sop;
      }

      // LowerBoundArgument are used to mark operators that provide lower-bound search constraints.
      public abstract class LowerBoundArgument : BoundArgument
      {
          /// <summary>
          /// An ascending index is read forward for a lower bound.
          /// </summary>
          protected override SortOrder CompatibleSortOrder { get { return SortOrder.Ascending; } }
      }
      public class LowerInclusiveBoundArgument : LowerBoundArgument
      {
      }
      public class LowerExclusiveBoundArgument : LowerBoundArgument
      {
      }

      // UpperBoundArgument are used to mark operators that provide upper-bound search constraints
      public abstract class UpperBoundArgument : BoundArgument
      {
          /// <summary>
          /// An upper bound reads forward only on a descending index.
          /// </summary>
          protected override SortOrder CompatibleSortOrder { get { return SortOrder.Descending; } }
      }
      public class UpperInclusiveBoundArgument : UpperBoundArgument
      {
      }
      public class UpperExclusiveBoundArgument : UpperBoundArgument
      {
      }

      // OrderingArgumentKind are used to mark operators that represent a search ordering requirement
      public abstract class OrderingArgumentKind : ArgumentKind
      {
          public abstract bool IsCompatible(SortOrder order);
          /// <summary>
          /// Position within the ordering request, shown by ToString.
          /// </summary>
          public int Position { get; set; }

          public override string ToString()
          {
              return base.ToString() + "(" + this.Position + ")";
          }
      }

      // AscendingOrderingArgument is used when a sorted output is requested in Ascending order
      // Such as: SELECT * FROM Table ORDER BY RowKey ASC
      public class AscendingOrderingArgument : OrderingArgumentKind
      {
          public override bool IsCompatible(SortOrder order)
          {
              return order == SortOrder.Ascending;
          }
      }

      // DescendingOrderingArgument is used when a sorted output is requested in Descending order
      // Such as: SELECT * FROM Table ORDER BY RowKey DESC
      public class DescendingOrderingArgument : OrderingArgumentKind
      {
          public override bool IsCompatible(SortOrder order)
          {
              return order == SortOrder.Descending;
          }
      }
  }
