/*
 * Abstract base for single conditions such as tags, state tokens and negation.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
    public abstract class SimpleConditionListElement : ConditionListElement
    {
        protected SimpleConditionListElement()
        {}
    }
}
