namespace SOLDATRA.Language.Constraints
{
    using LogicalSchema;
	using Extensions;

    /// <summary>
    /// A FOREIGN KEY constraint with the key it references.
    /// </summary>
    class ForeignKeyConstraint : Constraint
    {
        public ReferenceKey References;

        public ForeignKeyConstraint(string name) : base(name)
        {
        }
    }
}
