/*
 * A top-level list started from one simple condition list; Extend appends another list's children
 * and returns this instance.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
    public sealed class NoTagList : TopLevelList
    {
        internal NoTagList(SimpleConditionList list)
        {
            _elements.Add(list);
        }

        internal NoTagList Extend(NoTagList other)
        {
            _elements.AddRange(other.Elements);
            return this;
        }
    }
}
