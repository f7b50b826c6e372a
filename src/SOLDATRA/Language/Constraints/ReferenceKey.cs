/*
 * Holds the qualified name of the table that a foreign key refers to.
 */
using SOLDATRA.LogicalSchema;

namespace SOLDATRA.Language.Constraints
{
    using LogicalSchema;
	using Extensions;

    class ReferenceKey
    {
        public IQualifiedName TableName { get; set; }

        public void AddObject(object argument)
        {
        }
    }
}
