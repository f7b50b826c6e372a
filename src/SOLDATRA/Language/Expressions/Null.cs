namespace SOLDATRA.Language.Expressions
{
    using DataTypes.Network;
    using LogicalSchema;
    using Op.Load;

    /// <summary>
    /// The literal NULL.
    /// </summary>
    class Null : Bucket, IGenerateCode
    {
        public Null() : base(new NullDataType())
        {
        }

        protected override bool GetIsConstant() => true;

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("NULL");
        }

        public void Emit(StatementContext context)
        {
            context.Emit(new LoadNull());
        }
    }
}
