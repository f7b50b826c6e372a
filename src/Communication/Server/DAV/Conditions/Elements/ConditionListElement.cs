/*
 * Abstract layer between ConditionElement and the list and single-condition kinds.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
    public abstract class ConditionListElement : ConditionElement
    {
        protected ConditionListElement()
        {}
    }
}
