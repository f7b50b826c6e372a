/*
 * A foreign-key constraint whose leaf columns are exactly its own referencing columns. The
 * referenced side is held separately in References.
 */
namespace SOLDATRA.Language.Constraints
{
    using LogicalSchema;
	using Extensions;

    class ForeignKeyConstraint : Constraint
    {
        public ReferenceKey References;

        public ForeignKeyConstraint(string name) : base(name)
        {
        }

        /// <summary>
        /// The referencing columns as written.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<IColumnName> LeafColumns => Columns;
    }
}
