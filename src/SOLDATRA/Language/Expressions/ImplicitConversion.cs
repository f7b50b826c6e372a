namespace SOLDATRA.Language.Expressions
{
    using Abstract;
    using LogicalSchema;
    using Op.Stack;

    /// <summary>
    /// Converts a value to the type the other operand of a relation has; the text written back
    /// is the value's own, since the conversion is implicit.
    /// </summary>
    class ImplicitConversion : Bucket, IGenerateCode
    {
        public Bucket Item { get; private set; }

        public ImplicitConversion(Bucket item, IDataType to) : base(to)
        {
            Item = item;
        }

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
        }

        public void Emit(StatementContext context)
        {
            context.Emit(Item);
            context.Emit(new ConvertValue(GetDataType()));
        }
    }
}
