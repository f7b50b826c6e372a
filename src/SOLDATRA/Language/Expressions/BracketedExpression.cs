namespace SOLDATRA.Language.Expressions
{
    using Abstract;
    using LogicalSchema;

    /// <summary>
    /// An expression in brackets; the brackets keep the grouping when the text is written back.
    /// </summary>
    class BracketedExpression : Bucket, IGenerateCode
    {
        public Bucket Item { get; private set; }

        public BracketedExpression(Bucket item)
        {
            Item = item;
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
            sb.Append("(");
            Item.GetReparseableString(sb);
            sb.Append(")");
        }

        public void Emit(StatementContext context)
        {
            context.Emit(Item);
        }
    }
}
