namespace SOLDATRA.Language.Expressions
{
    using System.Collections.Generic;
    using System.Linq;
    using Abstract;
    using LogicalSchema;

    /// <summary>
    /// A chain of buckets joined by operators, such as a+b-c. Validation resolves every bucket and
    /// lets the subclass check each entry; code loads the first bucket, then each further bucket
    /// followed by the operation that combines it with the running result.
    /// </summary>
    abstract class BucketCollection : Bucket, IBucketContainer
    {
        protected List<OperatorAndBucket> Entries { get; } = new List<OperatorAndBucket>();

        protected BucketCollection()
        {
        }

        public void Add(Bucket bucket, Operator op = null)
        {
            Entries.Add(new OperatorAndBucket(op, bucket));
        }

        protected abstract void ValidateCollectionItem(OperatorAndBucket entry);

        protected abstract void EmitCoercion(StatementContext context, Operator op, IDataType dt);

        public override void Validate(ISQLResolutionContext nc)
        {
            base.Validate(nc);
            foreach (var entry in Entries)
            {
                entry.Bucket = nc.ValidateBucket(entry.Bucket);
                ValidateCollectionItem(entry);
            }
        }

        public override IDataType GetDataType()
        {
            if (_dt == null && Entries.Any()) _dt = Entries.First().Bucket.GetDataType();
            return base.GetDataType();
        }

        protected override bool GetIsConstant() => Entries.All(e => e.Bucket.IsConstant);

        public override void AllocateVariables(StatementContext context)
        {
            foreach (var entry in Entries) entry.Bucket.AllocateVariables(context);
            base.AllocateVariables(context);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            foreach (var entry in Entries)
            {
                // The space keeps operator and operand apart when the text is parsed again.
                if (entry.Operator != null && entry != Entries.First())
                    sb.Append(" " + entry.Operator.GetReparseableString() + " ");
                entry.Bucket.GetReparseableString(sb);
            }
        }

        public void Emit(StatementContext context)
        {
            var dt = BucketDataType;
            bool first = true;
            foreach (var entry in Entries)
            {
                context.Emit(entry.Bucket);
                if (!first) EmitCoercion(context, entry.Operator, dt);
                first = false;
            }
        }

        IEnumerable<Bucket> IBucketContainer.GetDescendants() => Entries.Select(e => e.Bucket);
    }
}
