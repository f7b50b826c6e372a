/*
 * A condition list that starts with one element and grows in place through Extend, which returns
 * the same instance.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
    public class SimpleConditionList : ConditionList
    {
        public SimpleConditionList(ConditionListElement e)
        {
            _elements.Add(e);
        }

        public SimpleConditionList Extend(ConditionListElement e)
        {
            _elements.Add(e);
            return this;
        }
    }
}
