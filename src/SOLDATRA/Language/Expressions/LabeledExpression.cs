namespace SOLDATRA.Language.Expressions
{
    using Abstract;
    using LogicalSchema;

    /// <summary>
    /// A result value with its column name (expression AS name); the code is the expression's.
    /// </summary>
    class LabeledExpression : Bucket, INamedValue
    {
        public Bucket Item { get; private set; }

        public string Name { get; }

        public LabeledExpression(Bucket item, string name)
        {
            Item = item;
            Name = name;
        }

        public override IDataType GetDataType() => Item.GetDataType();

        protected override bool GetIsConstant() => Item.IsConstant;

        public override void Validate(ISQLResolutionContext nc)
        {
            base.Validate(nc);
            Item = nc.ValidateBucket(Item);
        }

        public override void AllocateVariables(StatementContext context)
        {
            Item.AllocateVariables(context);
            base.AllocateVariables(context);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            Item.GetReparseableString(sb);
            sb.Append(" AS " + Name);
        }
    }
}
