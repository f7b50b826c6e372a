/*
 * Abstract common base for the tagged and untagged top-level lists.
 */
namespace Communication.Server.DAV.Conditions.Elements
{
    public abstract class TopLevelList : ConditionList
    {
        protected TopLevelList()
        {}
    }
}
