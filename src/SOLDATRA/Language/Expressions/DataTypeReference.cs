namespace SOLDATRA.Language.Expressions
{
    using LogicalSchema;

    /// <summary>
    /// A data type written where an argument stands, as the first argument of CONVERT; it loads
    /// nothing and gives the call its result type.
    /// </summary>
    class DataTypeReference : Bucket
    {
        public DataTypeReference(IDataType datatype) : base(datatype)
        {
        }

        protected override bool GetIsConstant() => true;

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append(GetDataType().GetReparseableString());
        }
    }
}
