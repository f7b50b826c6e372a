using SOLDATRA.LogicalSchema;

namespace SOLDATRA.QueryPlanning.Plans {
    /// <summary>
    /// A relation that search arguments are made from; once an index key argument covers it, the
    /// planner no longer applies it as a filter.
    /// </summary>
    internal interface ISearchArgumentOrigin {
        bool IsCovered { get; }
        void SetConveredByKeyArgument(ISearchArgument argument);
    }
}
