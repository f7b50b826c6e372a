  /*
   * Declares three Iteration subclasses, FullScan, IndexKeyLookup and IndexRangeScan, none of
   * which adds members.
   */
  using SOLDATRA.DataTypes.Abstract;
  using SOLDATRA.Language;

  #pragma warning disable 1591  // disable missing comment warnings

  namespace SOLDATRA.QueryPlanning
  {
      internal class FullScan : Iteration
      {
      }

      internal class IndexKeyLookup : Iteration
      {
      }

      internal class IndexRangeScan : Iteration
      {
      }
  }
