namespace SOLDATRA.Language.Expressions
{
    using Abstract;
    using Queries;

    /// <summary>
    /// A column qualified by its table alias (t.col); validation resolves the alias first and
    /// then the column in it, and the column stands in for this bucket.
    /// </summary>
    class MemberExpression : Bucket, ISQLResolutionItem
    {
        public string AliasName { get; }

        public ColumnReference Column { get; }

        public MemberExpression(string aliasname, ColumnReference column)
        {
            AliasName = aliasname;
            Column = column;
        }

        object ISQLResolutionItem.Validate(ISQLResolutionContext nc)
        {
            var alias = nc.GetAlias(AliasName);
            return alias.GetColumn(Column.Name);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append(AliasName + ".");
            Column.GetReparseableString(sb);
        }
    }
}
