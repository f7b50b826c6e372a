/*
 * A ValueList subtype that adds no members and serves only as a distinct type.
 */
namespace SOLDATRA.Language.DQL
{
    sealed class GroupingExpression : ValueList
    {
        #region constructor

        public GroupingExpression()
        {
        }
	
        #endregion
    }
}
