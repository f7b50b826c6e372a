/*
 * A negation wrapper around one simple element; ToString prefixes NOT, and a null element prints
 * just "NOT ".
 */
namespace Communication.Server.DAV.Conditions.Elements
{
    public class Invert : SimpleConditionListElement
    {
        public SimpleConditionListElement Element { get; private set; }

        internal Invert(SimpleConditionListElement e)
        {
            Element = e;
        }

        public override string ToString()
        {
            return "NOT " + Element?.ToString();
        }
    }
}
